/*
 * Builds the fixed reference data behind the master tool guide: 23 tool descriptions, four role
 * playbooks that walk through those tools in order, and 75 audit engine descriptions spread over
 * 15 waves. All of it is assigned in the static constructor of the partial class MasterToolGuide,
 * so the three arrays are filled once per application domain, the first time any static member of
 * the class is touched. A lazily built JSON string is set up first, and its serializer runs only
 * when that string is first read. Tools, playbooks and engines hold no object references to each
 * other; they are tied together only by matching string ids, so those strings must be kept in step
 * by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltavex.UI
{
    public static partial class MasterToolGuide
    {
        /// <summary>
        /// The runtime runs this constructor exactly once, before the first access to any static
        /// member of MasterToolGuide, and other threads wait until it finishes. Assignment order
        /// matters only for s_catalogJson. Because that field holds a deferred factory rather than
        /// a finished string, it can be assigned before s_tools, s_playbooks and s_engines without
        /// capturing half-built data. Nothing in this constructor reads the lazy value. If a tool,
        /// playbook or engine initializer threw here, the class would fail with a
        /// TypeInitializationException, and every later use of MasterToolGuide in the same
        /// application domain would throw again.
        /// </summary>
        static MasterToolGuide()
        {
            // Lazy<string> built with only a factory uses the thread-safe ExecutionAndPublication
            // mode. The first caller of Value runs GetCatalogDto and then
            // StudioHtml.SerializeJson, and every later caller gets that same cached string. Two
            // consequences follow. First, editing an entry or an array slot after the first read
            // does not change the JSON that has already been produced. Second, if the factory
            // throws, Lazy stores that exception and rethrows it on every later read of Value. The
            // only way to recover from a failed serialization is to restart the process, because
            // this static field is never reassigned.
            s_catalogJson = new Lazy<string>(() => StudioHtml.SerializeJson(GetCatalogDto()));

            // The tool catalog holds 23 entries, grouped by panel in this order: Manage 4, Wall 4,
            // Room 6, Annotation 3, View 2, Sheet 3, Text 1. Array position is the only ordering
            // the data carries, so it is likely the order in which tools are listed; reordering
            // entries reorders that list. Every entry fills all of its text fields in both Turkish
            // and English. Each has three workflow steps and three button highlights per language,
            // and the Turkish and English lists are paired by position. The step number lives
            // inside the string itself ("Adım 2:" or "Step 2:"), not in the list index, so
            // inserting a step means renumbering the following strings by hand.
            s_tools = new MasterGuideToolEntry[]
            {
                new MasterGuideToolEntry
                {
                    // In every entry, canonicalId begins with "solve.", and category is the panel
                    // name in lower case, for example panel "Room" with category "room". toolId is
                    // a separate key and is not always the suffix of canonicalId; here canonicalId
                    // is "solve.health" while toolId is "model_health_auditor". The playbook steps
                    // below repeat both ids as literal strings, so renaming either one here
                    // requires the same change there. htmlReportSupported is true for all 23
                    // tools, and each capabilities list contains "html_report", so the flag and
                    // the token agree. Capability tokens are free strings, and a misspelled token
                    // would not be reported anywhere.
                    canonicalId = "solve.naming_controller",
                    toolId = "template_naming_controller",
                    panel = "Manage",
                    category = "manage",
                    ribbonTitle = "Naming Controller",
                    turkishTitle = "ISO 19650, UniFormat & MasterFormat Kurumsal İsimlendirme ve Şablon Denetçisi",
                    englishTitle = "ISO 19650, UniFormat & MasterFormat Naming & Template Controller",
                    purposeTr = "Hızlı açılış (Standby) ile 0 sn gecikmesiz başlatılır; Family, Sistem Tipleri (Duvar/Döşeme/Tavan/Çatı), Malzemeler, Görünümler, Paftalar, Metrajlar ve Kat isimlerini ISO 19650 / UniFormat / MasterFormat veya özel CSV/TSV/JSON sözlükleriyle isteğe bağlı tam model taramasıyla denetler; çakışmasız Dry-Run simülasyonu, kalıcı uyumluluk trend grafiği ve Rollback geri alma desteğiyle toplu yeniden adlandırır.",
                    purposeEn = "Launches in instant Fast Standby (zero collector scan on open) and on-demand audits/batch-renames Families, System Types, Materials, Views, View Templates, Schedules, Sheets, and Levels against ISO 19650 / UniFormat / MasterFormat or custom CSV/TSV/JSON dictionaries with collision-free Dry-Run simulation, compliance trend sparklines, and Rollback batches.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Stüdyo tam model taraması yapmadan anında açılır; kapsamı (Family/Sistem Tipi, Malzeme, Görünüm/Pafta/Kat), önek/ayırıcı ve ISO 19650 veya özel CSV/TSV/JSON sözlük eşleştirmesini seçip 'Projeyi Tara & Doğrula' düğmesine basın.",
                        "Adım 2: Uyum filtresi (Hatalı, Onarılabilir, Manuel, Geçerli, Boşluk Uyarılı) ve sayfalamalı tabloda hedefleri gözden geçirin; 'Dry-Run Önizle' ile çakışmasız yeniden adlandırma planını modeli değiştirmeden doğrulayın.",
                        "Adım 3: Command Bar veya Dry-Run sekmesinden 'Dry-Run Uygula' ile tek Transaction içinde adları güncelleyin; gerekirse Rollback sekmesinden önceki toplu işlemi geri alın veya CSV/XLSX/@media print Yönetici HTML Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Studio opens immediately in Fast Standby without scanning the model; choose scope (Families/System Types, Materials, Views/Sheets/Levels), prefix/separator rules, and dictionaries, then click 'Scan & Validate Project'.",
                        "Step 2: Review targets with compliance filters and large-model pagination; run Dry-Run Preview to validate the collision-free rename plan without mutating the model.",
                        "Step 3: Apply approved renames in a single Transaction via the Command Bar or Dry-Run tab, revert via persistent Rollback batches if needed, or export CSV/XLSX and printable A4 Landscape Executive HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Dry-Run Önizle & Uygula: Çakışma çözümlemesi ve Revit yasak karakter / ISO boşluk uyarısı kontrolünü modeli değiştirmeden simüle eder.",
                        "Rollback Geçmişi & Trend Sparkline: Model bazlı uyumluluk tarihçesi çizer, önceki toplu yeniden adlandırmaları tek tıkla geri alır ve Rollback CSV haritası üretir.",
                        "Görünüme Git / Modelde Seç & Raporlar: Doğrudan görünüm açar, örnek elemanları seçer ve ISO 19650 donut grafikli @media print HTML / CSV / XLSX raporları kaydeder."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Dry-Run Preview & Apply: Simulates collision-free batch renames with Revit-forbidden character blocks and space-with-warning diagnostics.",
                        "Rollback History & Trend Sparkline: Tracks per-model compliance snapshots, reverts prior rename batches safely, and exports Rollback CSV maps.",
                        "Open View / Select in Model & Exports: Jumps directly to views, selects element instances, and exports CSV/XLSX or printable A4 Landscape ISO 19650 HTML reports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "auto_remediation",
                        "dry_run",
                        "rollback_history",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.health",
                    toolId = "model_health_auditor",
                    panel = "Manage",
                    category = "manage",
                    ribbonTitle = "Model Health Auditor",
                    turkishTitle = "Kurumsal Warning Intelligence, 2B/3B Mini-Preview & Canlı Model Sağlık Denetçisi",
                    englishTitle = "Corporate Warning Intelligence, 2D/3D Mini-Preview & Live Model Health Auditor",
                    purposeTr = "Hızlı açılış (Standby) ile anında başlatılır; seçilebilir Denetim Motorları (Uyarılar & Geometri, 8 Eksen Model Hijyeni, Pre-Flight ve varsayılan kapalı isteğe bağlı Pafta Yerleşim Kontrolü) ile Revit uyarılarını 12 disiplin ve 8 gruplama boyutunda analiz eder; canlı 2B Plan / 3B İzometrik / Kat Isı Haritası, Worksharing Sorumlu (Owner) ve Yeni Uyarı delta filtreleri, kalıcı Sağlık Tarihçesi grafiği ve tek tıkla otomatik onarım sunar.",
                    purposeEn = "Opens in instant Fast Standby with selectable Audit Engines (Warnings & Geometry, 8-Axis Model Hygiene, Pre-Flight, and opt-in Sheet Placement Check default OFF); analyzes Revit warnings across 12 disciplines and 8 grouping dimensions with live 2D Plan / 3D Isometric / Floor Heatmap previews, Owner/Delta filters, trend sparklines, and guided auto-remediation.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Stüdyo bekleme modunda 0 sn gecikmeyle açılır; çalıştırmak istediğiniz Denetim Motorlarını (isteğe bağlı Pafta Yerleşim Kontrolü dahil) seçip 'Model Taramasını Başlat' düğmesine basın.",
                        "Adım 2: 8 gruplama boyutu, Worksharing Sorumlu (Owner) filtresi ve Sadece Yeni Uyarılar (Delta) seçeneğiyle odaklanın; 2B Plan, 3B İzometrik veya Kat Isı Haritası ön izlemesinde elemanlara doğrudan tıklayın.",
                        "Adım 3: Command Bar üzerinden Görünüme Git (open_view), Modelde Yerine Git veya 3B Kesit Kutusu ile elemana odaklanın; Dry-Run ve Auto-Fix ile Unjoin/Mark/Altlık/Yerleşmemiş Oda onarımlarını uygulayın, BCF 2.1 / CSV / XLSX / @media print HTML raporu alın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Studio opens immediately in Standby without scanning; toggle your Audit Engines (including optional Sheet Placement Check) and click 'Start Model Scan' to compute scores and trend sparklines.",
                        "Step 2: Filter across 8 grouping dimensions, Worksharing Owner leaderboard, and New-Warnings-Only delta mode; click highlighted elements directly inside 2D Plan, 3D Isometric, or Floor Heatmap previews.",
                        "Step 3: Navigate via Open View, Focus, or 3D Section Box from the Command Bar; run Dry-Run and Auto-Fix for unjoins, duplicate marks, underlays, or unplaced rooms, and export BCF 2.1, CSV/XLSX, or printable HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Worksharing Sorumlu & Yeni Uyarı Delta Filtresi: Uyarıları son değiştiren kullanıcıya ve önceki taramaya göre yeni eklenenlere göre süzer.",
                        "2B Plan / 3B İzometrik / Isı Haritası & open_view: Küçük ön izlemeden doğrudan Revit kamerasına, 3B Section Box'a veya hedef görünüme atlar.",
                        "Dry-Run Onarım, BCF 2.1 & Yazdırılabilir Yönetici Paketi: Güvenli önizlemeli toplu onarım, BCF 2.1 çıktı ve Revit'ten bağımsız @media print HTML raporu üretir."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Worksharing Owner & New-Warning Delta Filters: Isolates warnings by last-changed-by owner and newly introduced regressions against saved snapshots.",
                        "Live 2D/3D/Heatmap Mini-Preview & Open View: Jumps straight from interactive geometry previews into Revit selection, 3D Section Box, or target views.",
                        "Dry-Run Remediation, BCF 2.1 & Printable Executive Pack: Previews batch fixes before commit and exports BCF 2.1, CSV/XLSX, and Revit-free printable HTML reports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "isolate_3d",
                        "auto_remediation",
                        "dry_run",
                        "rollback_history",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "bcf_export",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "model_health"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.enterprise75",
                    toolId = "enterprise_bim_auditor",
                    panel = "Manage",
                    category = "manage",
                    ribbonTitle = "Enterprise BIM Auditor",
                    turkishTitle = "75 Kurumsal BIM Denetim Motoru — 5 Disiplin Alt Stüdyosu ve Yönetici Hub'ı",
                    englishTitle = "75 Enterprise BIM Audit Engines — 5 Discipline Sub-Studios & Executive Hub",
                    purposeTr = "75 uzman BIM denetim motorunu 0 sn gecikmesiz başlatma ile 5 odaklanmış disiplin alt stüdyosuna (BEP & Yönetişim, Pafta & Dokümantasyon, Mimari & ESG, MEP & Çakışma, Statik/5D/FM) ve Yönetici Hub'ına böler; toplu ve paket taramalarda ağır pafta/viewport motorlarını (sheet_viewport_audit, titleblock_sheet_margin_audit, transmittal_readiness_audit) isteğe bağlı tutar, MODEL_FIX / AUDIT_STAMP / AUDIT_ONLY güvenlik ayrımı ve paylaşımlı önbellek sunar.",
                    purposeEn = "Organizes all 75 BIM audit engines with 0-second lazy launch into 5 discipline sub-studios plus an Executive Hub, keeping heavy sheet/viewport engines (sheet_viewport_audit, titleblock_sheet_margin_audit, transmittal_readiness_audit) opt-in during batch/suite runs unless enabled or run manually, with MODEL_FIX / AUDIT_STAMP / AUDIT_ONLY safety tiers.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Revit Ribbon SplitButton üzerinden doğrudan Yönetici Hub'ını veya 5 disiplin alt stüdyosundan birini anında açın; gerekirse 'Pafta/Viewport Motorlarını Dahil Et (Opsiyonel / Ağır)' kutucuğunu işaretleyin.",
                        "Adım 2: Paylaşımlı FilteredElementCollector önbelleği ve iptal edilebilir ilerleme çubuğuyla seçili alt stüdyoyu veya tüm motorları çalıştırın (seçilmemişse 3 pafta/viewport motoru toplu taramada atlanır, satırdan tekil veya çoklu seçimle doğrudan çalıştırılabilir).",
                        "Adım 3: Elemanları 3B'de seçin/izole edin, ilgili özel araca derin bağlantıyla geçin, Dry-Run sonrası güvenli onarım uygulayın ve CSV/XLSX/JSON/MD/@media print Yönetici HTML raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Launch the Executive Hub or any of the 5 discipline sub-studios with instant 0-second startup; optionally enable 'Include Sheet/Viewport Engines (Optional / Heavy)' if full sheet scanning is needed.",
                        "Step 2: Run targeted sub-suites or batch audits using shared collector caching and cooperative cancellation; heavy sheet/viewport engines stay opt-in during suites/batches yet remain runnable directly per row.",
                        "Step 3: Focus/isolate flagged elements in 3D, jump to dedicated specialist tools via deep links, run Dry-Run and safe remediation, and export CSV/XLSX/JSON/MD or printable HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "5 Disiplin Alt Stüdyosu + Yönetici Hub (Ribbon SplitButton): BEP/ISO 19650, Pafta/Dokümantasyon, Mimari/Yangın/ESG, MEP/Çakışma ve Statik/5D/FM odaklı çalışma.",
                        "MODEL_FIX / AUDIT_STAMP / AUDIT_ONLY Güvenlik Ayrımı: Gerçek model/parametre onarımlarını Comments damgalarından ve salt okunur denetimlerden açıkça ayırır.",
                        "Paylaşımlı Önbellek, Tarihçe & @media print Rapor: Hızlı toplu tarama, kalıcı skor trendi, Command Bar, Açık/Koyu tema ve TR/EN yönetici çıktısı sunar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "5 Discipline Sub-Studios + Executive Hub: Dedicated Ribbon SplitButton workspaces for BEP/ISO 19650, Docs/Sheets, Arch/Safety/ESG, MEP/Clash, and Structural/5D/FM.",
                        "MODEL_FIX / AUDIT_STAMP / AUDIT_ONLY Safety Split: Clearly separates real model fixes from comment audit stamps and read-only compliance engines.",
                        "Shared Collector Cache, History & Printable Reports: Accelerates multi-engine scans with cooperative cancellation, trend history, Command Bar, Light/Dark, and TR/EN printable HTML."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "isolate_3d",
                        "auto_remediation",
                        "dry_run",
                        "rollback_history",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "model_health"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.ai_qc",
                    toolId = "ai_qc_checker",
                    panel = "Manage",
                    category = "manage",
                    ribbonTitle = "AI QC Checker",
                    turkishTitle = "Hibrit AI (Gemini) & Deterministik Çevrimdışı Çizim Kalite Kontrol Stüdyosu",
                    englishTitle = "Hybrid AI (Gemini) & Deterministic Offline Drawing QC Studio",
                    purposeTr = "Hızlı açılış (Standby) ile tam model ve pafta/viewport taraması olmadan anında başlatılır; API anahtarı gerektirmeyen Deterministik Çevrimdışı QC motoruyla canlı mimari, statik, MEP bağlantı, kapı/duvar yangın-akustik uyumsuzluğu, mükerrer Mark, isteğe bağlı Pafta & Viewport (varsayılan kapalı) ve özel JSON kurallarını denetler; DPAPI şifreli Gemini görsel AI analizi, 7 disiplin sekmesi, kapsam korumalı Yapılandırılmış Dry-Run ve kalıcı QC tarihçesiyle birleştirir.",
                    purposeEn = "Opens in instant Fast Standby (zero full-model scan on launch) and combines zero-API-key Deterministic Offline QC (Arch, Struct, MEP connectivity, door/wall fire-acoustic mismatch, duplicate marks, opt-in Sheets & Viewports default OFF, and custom JSON rules) with DPAPI-secured Gemini visual review, 7 discipline tabs, scoped Dry-Run remediation, and persistent QC history.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Stüdyo bekleme modunda anında açılır; denetim kategorilerini ve isteğe bağlı 'Pafta & Viewport (Opsiyonel / Ağır)' seçeneğini belirleyip 'Çevrimdışı QC Çalıştır' veya DPAPI korumalı 'Gemini AI Denetim' düğmesine basın.",
                        "Adım 2: Kayıpsız 12-chip + genişletilebilir ID listesi ve 150 satırlık sayfalama ile bulguları inceleyin; Görünüme Git (open_view) veya Modelde Seç ile sorunlu elemanlara odaklanın ve önceki taramayla Yeni/Çözülen/Kalıcı farkları görün.",
                        "Adım 3: Yapılandırılmış Dry-Run önizlemesiyle sadece seçili kapsamı doğrulayıp 'Onayla ve Uygula' ile güvenli onarım yapın; gruplu Raporlar menüsünden HTML, CSV, XLSX, BCF 2.1 veya @media print A4 Yönetici Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Opens immediately in Fast Standby without scanning; choose audit categories and optional 'Sheets & Viewports (Optional / Heavy)', then click 'Run Offline QC' or 'Gemini AI Audit'.",
                        "Step 2: Browse findings with lossless 12-chip expandable IDs and 150-row pagination, jump via Open View or Select in Model, and compare New/Resolved/Persistent snapshot diffs.",
                        "Step 3: Review scoped non-modal Structured Dry-Run impact before clicking Approve & Apply, and export HTML, CSV, XLSX, BCF 2.1, or printable A4 Landscape Executive reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "7 Disiplin Sekmesi & Canlı MEP / Yangın-Akustik / Mükerrer Mark Kuralları: Mimari, Statik, MEP açık uç, kapı/duvar yangın-akustik eşleşmesi ve özel JSON kurallarını tek merkezde toplar.",
                        "Kapsam Korumalı Yapılandırılmış Dry-Run & Kalıcı QC Tarihçesi: Seçilmemiş elemanlara asla [QC-FLAG] basmaz; model bazlı Yeni/Çözülen/Kalıcı farkları ve trend sparkline çizer.",
                        "Gruplu Raporlar & BCF 2.1 / DPAPI Gemini Koruması: HTML, CSV, XLSX, BCF 2.1 ve @media print çıktısı; zaman aşımı/iptal ayrımlı güvenli Gemini istemcisi sunar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "7 Discipline Tabs & Live MEP/Fire-Acoustic/Duplicate-Mark Rules: Covers Arch, Struct, MEP connectivity, door/wall fire-acoustic checks, and category-filtered custom JSON rules.",
                        "Scoped Structured Dry-Run & Persistent QC History: Never stamps unselected elements; tracks per-model New/Resolved/Persistent diffs with a trend sparkline SVG.",
                        "Grouped Reports, BCF 2.1 & Hardened DPAPI Gemini Client: Exports HTML, CSV, XLSX, BCF 2.1, and printable A4 reports with clean timeout vs user-cancel separation."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "auto_remediation",
                        "dry_run",
                        "rollback_history",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "bcf_export",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "model_health"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.wall_openings",
                    toolId = "wall_openings_by_elements",
                    panel = "Wall",
                    category = "wall",
                    ribbonTitle = "Wall Penetrations (Linked Models)",
                    turkishTitle = "Bağlı MEP Modellerinden Otomatik Duvar Rezervasyon (Boşluk) ve BWK Stüdyosu",
                    englishTitle = "Automated Linked-MEP Wall Penetrations, Box-Out & BWK Studio",
                    purposeTr = "Bağlı (Linked) MEP modellerindeki boru, kanal, kablo tavası ve tesisat geçişlerini tek geçişli çoklu kategori tarayıcısıyla tespit eder; yakın geçişleri Box-Out olarak birleştirir, O(N) mevcut boşluk koruması, yapısal kenar/lento/donatı güvenliği, Fire-Stop metrajı ve BWK damga Dry-Run önizlemesiyle otomatik duvar boşluğu açar.",
                    purposeEn = "Detects linked MEP pipe, duct, cable tray, and conduit wall penetrations via a single-pass multicategory scanner, merges nearby hits into box-outs, enforces O(N) duplicate-opening protection, structural edge/lintel/rebar safety, Fire-Stop BOQ, and Dry-Run previews for both Opening creation and BWK stamping.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Bağlı MEP modellerini, MEP kategorilerini ve hedef mimari/yapısal duvar tiplerini seçin; pay (Clearance mm), yuvarlama ve yakın boşluk birleştirme eşiğini ayarlayın.",
                        "Adım 2: 'Kesişimleri Önizle (Dry-Run)' ve 'BWK Damga Dry-Run' ile açılacak boşlukları, yapısal kenar ihlallerini ve Fire-Stop metrajını 150 satırlık sayfalamalı tabloda inceleyin; Görünüme Git (open_view) veya 3B İzolasyon ile yerinde kontrol edin.",
                        "Adım 3: Command Bar üzerinden boşlukları tek Transaction içinde oluşturun veya BWK/Fire-Stop etiketlerini yazın; gruplu Raporlar menüsünden CSV, XLSX, BCF 2.1 veya @media print A4 Yönetici HTML Raporu alın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Pick linked MEP models, MEP categories, and target architectural/structural wall types, then set clearance (mm), rounding, and box-out merge distance.",
                        "Step 2: Run Opening Dry-Run and BWK Stamp Dry-Run to review clustered penetrations, structural edge/lintel checks, and Fire-Stop BOQ in a 150-row paginated grid; inspect via Open View or 3D isolation.",
                        "Step 3: Create openings or stamp BWK/Fire-Stop data from the Command Bar with cooperative cancel support, and export CSV, XLSX, BCF 2.1, or printable A4 Landscape Executive HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "O(N) Çift Boşluk Koruması & Tek Geçişli MEP Tarayıcı: Mevcut Opening ve B3060 kovanlarını ön-indeksleyerek büyük modellerde yüksek hız ve sıfır mükerrer delik sağlar.",
                        "Açıklık + BWK Damga Dry-Run & Yapısal Güvenlik: Lento, kenar mesafesi ve Fire-Stop BOQ metriklerini modeli değiştirmeden doğrular.",
                        "open_view, 3B İzolasyon, BCF 2.1 & @media print Rapor: Kat görünümüne atlar, 3B'de izole eder ve CSV/XLSX/BCF 2.1/Yazdırılabilir HTML raporu üretir."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "O(N) Pre-Indexed Duplicate Guard & Single-Pass Link Scan: Indexes existing openings/sleeves once per host wall to prevent duplicate penetrations at high speed.",
                        "Opening & BWK Stamp Dry-Run + Structural Safety: Previews lintel/rebar edge checks, multi-service clusters, and Fire-Stop BOQ before writing.",
                        "Open View, 3D Isolation, BCF 2.1 & Printable HTML: Jumps to host level views, isolates clashes in 3D, and exports CSV, XLSX, BCF 2.1, or A4 executive HTML reports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "isolate_3d",
                        "auto_remediation",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "bcf_export",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.wall_area",
                    toolId = "wall_area_calculator",
                    panel = "Wall",
                    category = "wall",
                    ribbonTitle = "Wall Area Calculator",
                    turkishTitle = "Doğrulanmış Net / Brüt Duvar, Boşluk ve İmalat Metraj Stüdyosu",
                    englishTitle = "Verified Net / Gross Wall, Opening Deduction & BOQ Studio",
                    purposeTr = "Seçili veya filtrelenen duvarların brüt alanını, kapı/pencere/rezervasyon boşluk düşümlerini ve gerçek net duvar alanını geçici rollback yöntemiyle %100 geometrik doğrulukla hesaplar; Kat ve Duvar Tipi kırılımı, duvar/sıva imalat metrajı (BOQ) ve parametre yazma Dry-Run önizlemesi sunar.",
                    purposeEn = "Computes geometrically verified Gross, Opening-Deduction, and Net wall areas via temporary rollback, paired with Level & Wall Type breakdown tabs, masonry/plaster BOQ estimation, and a non-mutating Dry-Run parameter write preview.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Revit'te duvarları seçip stüdyoyu açın; tek geçişli Kat ve Duvar Tipi önbelleğiyle net/brüt/boşluk alanları ve tuğla/sıva BOQ kalemleri anında hesaplanır.",
                        "Adım 2: 3 sekmeli stüdyoda (Metraj Tablosu, Kat & Duvar Tipi Kırılımı, Parametre Yazma Dry-Run) Kat/Boşluk Sınıfı filtreleri ve 150 satırlık sayfalama ile inceleme yapın; Görünüme Git (open_view) veya Boşlukları Seç (select_inserts) ile doğrulayın.",
                        "Adım 3: Dry-Run fark tablosunu onaylayıp net/brüt alanları hedef duvar parametresine yazın veya gruplu Raporlar menüsünden CSV, XLSX ve @media print A4 Yönetici HTML Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Select walls in Revit and launch the studio to calculate rollback-verified Net, Opening, and Gross wall areas plus masonry/plaster BOQ using single-pass Level/WallType caches.",
                        "Step 2: Explore the 3-tab workspace (Schedule, Level & Type Breakdown, Write Dry-Run Preview) with level/void filters and 150-row pagination; inspect elements with Open View or Select Inserts.",
                        "Step 3: Review the non-mutating parameter write diff before committing via the Command Bar, or export CSV, XLSX, and printable A4 Landscape Executive HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Kat & Duvar Tipi Kırılımı + İmalat BOQ: Kat bazlı ve duvar tipi bazlı alan paylarını ve tuğla/harç/sıva metrajlarını otomatik özetler.",
                        "Parametre Yazma Dry-Run Önizlemesi: Duvar parametrelerine yazılacak eski/yeni değer farklarını işlem öncesi önizler ve iptal desteği sunar.",
                        "open_view, Boşlukları Seç & @media print Rapor: Duvar kat görünümünü açar, kapı/pencere insert'lerini seçer ve CSV/XLSX/Yazdırılabilir HTML raporu üretir."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Level & Wall Type Breakdown + Masonry BOQ: Summarizes area share bars by level and wall type alongside block, mortar, and plaster quantities.",
                        "Parameter Write Dry-Run Preview: Shows before/after target wall parameter diffs without mutating Revit and supports cooperative cancellation.",
                        "Open View, Select Inserts & Printable HTML: Jumps to host views, selects hosted doors/windows, and exports CSV, XLSX, and A4 executive HTML reports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.wall_elevations",
                    toolId = "wall_elevations",
                    panel = "Wall",
                    category = "wall",
                    ribbonTitle = "Wall Elevations",
                    turkishTitle = "Otomatik Duvar İç / Cephe Görünüşü, Mahal N/S/E/W & Çoklu Pafta Yerleşim Stüdyosu",
                    englishTitle = "Automated Wall & Room N/S/E/W Interior / Exterior Elevation & Multi-Sheet Packing Studio",
                    purposeTr = "Seçili/filtrelenen duvarlar veya mahaller (N/S/E/W 4 yön) için otomatik iç/cephe görünüşleri ve 5 yönlü kırpma bölgesi (Crop Box) üretir; canlı SVG kırpma denetçisi, kat gruplu Sol-Üst çoklu pafta dizilimi, Plan Anahtar Paftası (Key Sheet) ve sürükle-bırak/yer değiştirme SVG pafta önizlemesi sunar.",
                    purposeEn = "Generates perpendicular Wall or Room N/S/E/W interior/exterior elevations with 5-side crop offsets, live SVG crop inspector, level-grouped Top-Left multi-sheet packing, Plan Key Sheet creation, and interactive SVG drag-and-drop/slot-swap sheet layout previews.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Duvar veya Mahal (4 yön N/S/E/W) kapsamını, kat/duvar tipi filtrelerini, Elevation Type seçimini ve 5 yönlü kırpma paylarını (Duvar/Sol/Sağ/Üst/Alt mm) canlı SVG kırpma önizlemesiyle ayarlayın.",
                        "Adım 2: Paftaya Ekleme Modu'nu (1:20–1:100 ölçek, kat bazlı gruplama, Plan Anahtar Paftası, antet seçimi) açın; etkileşimli SVG pafta önizlemesinde görünüşleri sürükleyip bırakın, yer değiştirin veya paftalar arası taşıyın.",
                        "Adım 3: Geri almalı Önizleme (Preview Mode) ile test edin, Command Bar üzerinden 'Oluştur + Paftalara Yerleştir' ile tüm iç/cephe görünüşlerini ve paftaları tek akışta üretin; ayarları JSON ve HTML rapor olarak dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Configure Wall or Room N/S/E/W scope, level/type filters, elevation type, and 5-side crop offsets (mm) while verifying geometry in the live SVG crop inspector.",
                        "Step 2: Enable Sheet Placement Mode (1:20–1:100 scale, level-grouped packing, Plan Key Sheet, real TitleBlock bounds) and fine-tune viewport slots via interactive SVG drag-and-drop, swap, or cross-sheet moves.",
                        "Step 3: Validate via rollback Preview Mode, execute 1-click Create + Place on Sheets from the Command Bar with cooperative cancel support, and save JSON presets or HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Çoklu Pafta Sol-Üst Dizilim & Plan Anahtar Paftası: 50–60+ duvar veya mahal iç/cephe görünüşünü gerçek antet boyutuna göre kat bazlı paftalara çakışmasız yerleştirir.",
                        "Etkileşimli SVG Sürükle-Bırak / Yer Değiştirme & Kırpma Denetçisi: 5 mm ızgara yakalamalı slot taşıma, slot takası ve 5 yönlü kırpma payı önizlemesi sunar.",
                        "Önizleme (Rollback) Modu, Command Bar & Karanlık Mod: Sıfır model değişikliğiyle test, TR/EN arayüz, Açık/Koyu tema ve canlı seçim sağlar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Multi-Sheet Top-Left Packing & Plan Key Sheet: Packs 50–60+ wall or room N/S/E/W elevations across paginated sheets using measured TitleBlock dimensions.",
                        "Interactive SVG Drag-and-Drop / Swap & Crop Inspector: Supports 5 mm snap moves, slot swapping, cross-sheet drops, and live 5-side crop box previews.",
                        "Rollback Preview Mode, Command Bar & Dark Mode: Offers zero-mutation validation, Light/Dark themes, TR/EN localization, and live Revit wall selection."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "dry_run",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.wall_mark",
                    toolId = "wall_mark_to",
                    panel = "Wall",
                    category = "wall",
                    ribbonTitle = "Wall Mark To",
                    turkishTitle = "Ev Sahibi (Host) Duvardan Kapı/Pencereye Parametre Aktarım & Sıralı Kodlama Stüdyosu",
                    englishTitle = "Host Wall-to-Opening Parameter Transfer & Sequential Wall Mark Studio",
                    purposeTr = "Ev sahibi duvar parametrelerini (Mark, Fire Rating, Acoustic Rating vb.) duvara yerleşmiş kapı, pencere ve boşluklara otomatik sıra soneki (-A/-B veya -1/-2) ile aktarır; tek geçişli yangın/akustik uyum denetimi, sıralı duvar numaralandırma ve onay kilitli Dry-Run incelemesi sunar.",
                    purposeEn = "Transfers host wall parameters (Mark, Fire Rating, Acoustic Rating, etc.) to hosted doors, windows, and openings with automatic sequence suffixes (-A/-B or -1/-2), paired with sequential wall numbering, single-pass fire/acoustic mismatch auditing, and review-gated Dry-Run previews.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Tek geçişli envanter taramasında kaynak duvar parametresini, hedef kapı/pencere parametresini ve otomatik sonek formatını ({LETTER} / {NUMBER}) veya sıralı duvar kodlama şablonunu belirleyin.",
                        "Adım 2: Dry-Run önizleme tablosunda 150 satırlık sayfalama, arama ve Yangın/Akustik uyum denetimiyle eski/yeni değerleri inceleyin; inceleme tamamlanınca Command Bar Uygulama kilidi açılır.",
                        "Adım 3: Görünüme Git (open_view) veya Modelde Seç ile ev sahibi duvarı kontrol edin, aktarımı tek Transaction içinde uygulayın ve CSV, XLSX veya @media print Yönetici HTML Raporu alın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Select source wall parameter, target door/window parameter, and sequence suffix ({LETTER} / {NUMBER}) or sequential wall numbering rules over the single-pass inventory.",
                        "Step 2: Review before/after values and Fire/Acoustic rating mismatch alerts in the 150-row paginated Dry-Run grid, unlocking the review-gated Command Bar Apply action.",
                        "Step 3: Inspect host walls via Open View or Select in Model, commit updates in one Transaction with cooperative cancel support, and export CSV, XLSX, or printable HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "İnceleme Kilitli Dry-Run & Command Bar Senkronu: Hedef değerler gözden geçirilmeden yazma kilidini açmaz; hem aktarım hem sıralı kodlamayı güvenle önizler.",
                        "Tek Geçişli Envanter & Yangın/Akustik Uyum Denetimi: WallType ve FamilySymbol değerlerini önbellekleyerek uyumsuz kapı/duvar yangın sınıflarını yakalar.",
                        "open_view & Gruplu Raporlar (CSV/XLSX/@media print): Ev sahibi kat görünümüne atlar ve karşılaştırmalı yönetici HTML/Excel raporu üretir."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Review-Gated Dry-Run & Live Command Bar Lock: Keeps Apply locked until the transfer or sequential numbering preview has been reviewed.",
                        "Single-Pass Inventory & Fire/Acoustic Mismatch Audit: Caches WallType and FamilySymbol ratings to flag door-to-wall fire/acoustic gaps instantly.",
                        "Open View & Unified Export Dropdown: Navigates to host level views and exports schema-validated CSV, XLSX, and printable HTML reports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.room_sync",
                    toolId = "room_parameter_synchronizer",
                    panel = "Room",
                    category = "room",
                    ribbonTitle = "Room Parameter Synchronizer",
                    turkishTitle = "Akıllı Mahal Parametre Eşleştirme, Senkronizasyon ve Duvar Yangın/Akustik Denetim Stüdyosu",
                    englishTitle = "Smart Room Parameter Synchronizer & Wall Fire/Acoustic Audit Studio",
                    purposeTr = "Kaynak mahallerden hedef mahallere benzerlik skoru veya manuel eşleştirme ile döşeme, duvar, tavan ve departman parametrelerini toplu senkronize eder; boş mahal isimlerini doldurur, sıfır-değişiklikli Dry-Run fark önizlemesi ve salt okunur Duvar Yangın/Akustik Denetimi sunar.",
                    purposeEn = "Batch-synchronizes Floor, Wall, Ceiling, and Department parameters from source to target rooms via similarity scoring or manual pairing, fills blank room names, and provides non-mutating Dry-Run diff previews plus a read-only Wall Fire/Acoustic Audit.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: 3 sekmeli kurumsal stüdyoda (Kaynak & Kriterler, Hedefler & Dry-Run, Danışman & Duvar Denetimi) kaynak mahalleri ve aktarılacak parametreleri seçin.",
                        "Adım 2: Türkçe duyarlı arama ve 150 satırlık sayfalamayla otomatik benzerlik eşleştirmelerini inceleyin; 'Dry-Run Önizle' ile değişecek her parametre değerini ve Duvar Yangın/Akustik bulgularını kontrol edin.",
                        "Adım 3: Command Bar üzerinden boş isimleri tamamlayın veya parametreleri senkronize edin; Görünüme Git (open_view) ile mahalli inceleyin ve CSV/XLSX/@media print A4 HTML Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Select source rooms and target parameters in the 3-tab Corporate Studio (Source & Criteria, Targets & Dry-Run, Advisor & Wall Audit).",
                        "Step 2: Review similarity pairings with Turkish-aware search and 150-row pagination; run Dry-Run Preflight to inspect every parameter diff plus read-only Wall Fire/Acoustic findings.",
                        "Step 3: Fill blank names or apply synchronization from the Command Bar with cooperative cancel support, jump via Open View, and export CSV/XLSX or printable A4 HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Non-Mutating Dry-Run Fark Önizlemesi & Boş İsim Tamamlama: Hangi mahallerde hangi parametrelerin değişeceğini yazma öncesi satır bazında gösterir.",
                        "Duvar Yangın & Akustik Denetim Sekmesi: Tek geçişli ElementType önbelleğiyle mahal sınır duvarlarının yangın/akustik uyumluluğunu raporlar.",
                        "Command Bar, open_view & @media print HTML Rapor: Açık/Koyu tema, TR/EN arayüz, UiState koruma ve yazdırılabilir A4 eşleşme matrisi sunar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Non-Mutating Dry-Run Diff Preflight & Blank Name Fill: Displays exact per-room parameter diffs before committing any Revit transaction.",
                        "Wall Fire & Acoustic Read-Only Audit Tab: Uses single-pass ElementType caching to verify boundary wall fire/acoustic compliance.",
                        "Command Bar, Open View & Printable HTML Report: Includes Light/Dark themes, TR/EN localization, UiState persistence, and A4 landscape export."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "auto_remediation",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.finish_by_room",
                    toolId = "finish_by_room_data",
                    panel = "Room",
                    category = "room",
                    ribbonTitle = "Finish By Room Data",
                    turkishTitle = "Mahal Bitiş Kodlarından Otomatik 3B Döşeme, Duvar ve Tavan Kaplaması Üretici Stüdyosu",
                    englishTitle = "Automated 3D Floor, Wall & Ceiling Finish Generator Studio",
                    purposeTr = "Mahallerin Floor/Wall/Ceiling Finish parametre kodlarını tek geçişli tip ve kapı tarayıcısıyla projedeki Revit kaplama tipleriyle eşleştirir; mahal sınırlarına göre 3B kaplama elemanlarını üretmeden önce Oluşturma / Güncelleme / Silme Dry-Run önizlemesi ve metraj (QTO) özeti sunar.",
                    purposeEn = "Matches Room Floor/Wall/Ceiling Finish codes to project Revit finish types using single-pass type and door collectors, providing zero-mutation Create/Update/Delete Dry-Run preflight checks and QTO summaries before modeling 3D room finishes.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: 3 sekmeli Konfigürasyon Panosunda (1. Üretim & Dry-Run, 2. Parametre Eşleştirme, 3. 3B Geometri & Kurallar) kaplama kod parametrelerini ve 3B kurallarını belirleyin.",
                        "Adım 2: Departman, Sahiplik (Owned) ve Eşleşmeyenlere Atla filtreleriyle sayfalamalı mahal tablosunda tip eşleşmelerini tamamlayın; 'Dry-Run Önizle' ile oluşturma/güncelleme/silme etkisini ve QTO metrajını kontrol edin.",
                        "Adım 3: Onay kapısından sonra Command Bar ile 3B döşeme, duvar ve tavan kaplamalarını iptal destekli Transaction içinde üretin; CSV, XLSX veya @media print Yönetici QTO HTML Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Configure finish parameter mapping and 3D geometry rules inside the 3-tab Configuration Deck (Generate & Dry-Run, Parameter Mapping, 3D Geometry & Rules).",
                        "Step 2: Refine type matches using Department, Ownership, and Jump-to-Unmatched filters with pagination; run Create/Update/Delete Dry-Run preflight to verify boundaries and QTO impact.",
                        "Step 3: Confirm and generate 3D floors, walls, and ceilings via the Command Bar with cooperative cancel support, or export CSV, XLSX, and printable Executive QTO HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Sıfır-Değişiklikli Oluştur/Güncelle/Sil Dry-Run & Onay Kapısı: Mahal sınırlarını, seçili kapsamı ve mevcut sahipli kaplamaları Transaction açmadan doğrular.",
                        "3 Sekmeli Stüdyo & Tek Geçişli Kapı/Tip Toplayıcı: Düz buton karmaşasını kaldırır; toplu kaplama üretiminde OST_Doors ve tip koleksiyonlarını tek geçişte önbellekler.",
                        "Go To Room, Departman/Sahiplik Filtreleri & @media print QTO Rapor: Mahalle odaklanır, UiState korur ve CSV/XLSX/Yazdırılabilir HTML QTO raporu sunar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Zero-Mutation Create/Update/Delete Dry-Run & Confirm Gate: Validates room boundaries, selection scope, and owned finishes before opening a transaction.",
                        "3-Tab Studio & Single-Pass Collectors: Replaces flat button sprawl and hoists finish-type and OST_Doors collection once per batch.",
                        "Go To Room, Dept/Ownership Filters & Printable QTO HTML: Focuses rooms live, persists UiState, and exports CSV, XLSX, and printable A4 QTO reports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "dry_run",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.change_finishes",
                    toolId = "change_finishes",
                    panel = "Room",
                    category = "room",
                    ribbonTitle = "Change Finishes",
                    turkishTitle = "Mahal Listesi (Schedule) Kodlarına Göre Mevcut Kaplama Tipi Değiştirme Stüdyosu",
                    englishTitle = "Schedule-Driven Existing Finish Type Replacement Studio",
                    purposeTr = "Mahal sınırlarındaki mevcut duvar, döşeme, tavan ve süpürgelik (Skirting) kaplama elemanlarını tek geçişli tip tarayıcısıyla tespit eder; seçilen Revit Mahal Listesi (Schedule) kodlarına göre ortak eleman çakışma analizi ve Dry-Run onay kapısıyla tiplerini (ChangeTypeId) güvenle günceller.",
                    purposeEn = "Identifies existing Wall, Floor, Ceiling, and Skirting finish elements bounding rooms via single-pass type scanning and safely updates their Revit types (ChangeTypeId) from a chosen Room Schedule using Dry-Run impact and shared-element conflict analysis.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Kurumsal Hero üst çubuğundan referans Mahal Listesini (Schedule) ve kaplama kod sütunlarını seçip 'Malzemeleri Denetle' ile tek geçişli analizi başlatın.",
                        "Adım 2: Duvar, Döşeme, Tavan ve Süpürgelik sekmelerinde sayfalama, Kat/Departman filtreleri ve Çözülmemişe Atla düğmesiyle mevcut-yeni tip eşleşmelerini inceleyin; 'Dry-Run Önizle' ile paylaşılan duvar çakışmalarını kontrol edin.",
                        "Adım 3: Onay kapısı sonrası Command Bar üzerinden kaplama tiplerini tek Transaction içinde güncelleyin; gruplu Raporlar menüsünden CSV, XLSX veya @media print A4 Yönetici HTML Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Choose the reference Room Schedule and finish code columns in the Corporate Hero header and run single-pass material verification.",
                        "Step 2: Review Wall, Floor, Ceiling, and Skirting matches using pagination, Level/Department filters, and Jump-to-Unresolved; run Dry-Run Impact to detect shared-element conflicts.",
                        "Step 3: Confirm and commit ChangeTypeId updates via the Command Bar with cooperative cancel support, or export CSV, XLSX, and printable A4 Landscape Executive HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Dry-Run Etki & Paylaşılan Eleman Çakışma Analizörü: Birden fazla mahalle ortak olan kaplamalardaki çakışmaları ve Süpürgelik (Skirting) ilişkilerini yazma öncesi yakalar.",
                        "Tek Geçişli Finish Tip Tarayıcı & Sayfalama: Büyük mahal listelerinde hızlı yükleme, Çözülmemişe Atla ve tam UiState yenileme koruması sağlar.",
                        "Command Bar, Açık/Koyu Tema & Gruplu Raporlar: TR/EN arayüz, canlı model seçimi ve CSV/XLSX/@media print Yönetici HTML raporu sunar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Dry-Run Impact & Shared-Element Conflict Analyzer: Detects multi-room shared finish conflicts and validates Skirting associations before commit.",
                        "Single-Pass Type Collector & Large-Schedule Paging: Accelerates room finish audits with Jump-to-Unresolved and full UiState reload persistence.",
                        "Command Bar, Light/Dark & Grouped Reports Menu: Full TR/EN localization, live Revit selection, and CSV/XLSX/printable A4 Executive HTML export."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "dry_run",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.room_materials",
                    toolId = "room_material_collector",
                    panel = "Room",
                    category = "room",
                    ribbonTitle = "Room Material Collector",
                    turkishTitle = "CSI MasterFormat Mahal Sınır Yüzeyleri ve Malzeme Metraj (BOQ) Stüdyosu",
                    englishTitle = "CSI MasterFormat Room Boundary Surface & Material BOQ Studio",
                    purposeTr = "Mahallerin 3B sınır yüzeylerini (SpatialElementGeometryCalculator) önbellekli Kat/ElementType toplayıcılarıyla analiz ederek CSI MasterFormat bazlı duvar, döşeme ve tavan malzeme metrajlarını (m²/m³) çıkarır; mahal parametresine yazmadan önce Dry-Run fark önizlemesi ve yazdırılabilir A4 BOQ raporu sunar.",
                    purposeEn = "Analyzes 3D room boundary surfaces (SpatialElementGeometryCalculator) with cached Level/ElementType collectors to generate CSI MasterFormat Wall/Floor/Ceiling material BOQs (m²/m³), featuring Dry-Run parameter-write diff previews and printable A4 executive reports.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Kapsamı (Seçili Mahaller, Aktif Görünüm veya Tüm Proje) ve dahil edilecek alan/hacim/malzeme sütunlarını seçip 3B sınır analizini çalıştırın.",
                        "Adım 2: 3 sekmeli stüdyoda (Mahaller, CSI Malzeme İcmali, Parametre Yazma Dry-Run) Türkçe duyarlı arama, kat/uyarı filtreleri ve 150 satırlık sayfalama ile yüzey metrajlarını ve CSI SVG grafiğini inceleyin.",
                        "Adım 3: Dry-Run fark önizlemesiyle mahal parametrelerine özeti güvenle yazın, Görünüme Git (open_view) veya Uygun Mahalleri Seç ile modelde kontrol edin, CSV/XLSX/@media print HTML raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Select scope (Selected Rooms, Active View, or Entire Project) and BOQ columns to run cached 3D boundary surface extraction.",
                        "Step 2: Inspect the 3-tab studio (Rooms, CSI Materials, Dry-Run Write) with Turkish-aware search, level/warning filters, 150-row pagination, and the CSI MasterFormat SVG chart.",
                        "Step 3: Validate the fail-closed Dry-Run parameter write diff before writing to rooms, inspect via Open View / Select Eligible Rooms, or export CSV, XLSX, and printable A4 HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "CSI MasterFormat Malzeme İcmali & Dry-Run Parametre Yazma: Katman bazlı malzeme metrajlarını toplar ve mahal parametresine yazılacak özetin farkını önizler.",
                        "3 Sekmeli Stüdyo, 150 Satır Sayfalama & Önbellekli Toplayıcılar: Büyük projelerde hızlı analiz, Türkçe arama, UiState koruma ve iptal desteği sağlar.",
                        "open_view, Command Bar & @media print A4 BOQ Raporu: 3B görünüme geçer, Açık/Koyu tema ve TR/EN destekli CSI grafikli HTML/CSV/XLSX raporu üretir."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "CSI MasterFormat Aggregation & Write Dry-Run: Rolls up surface material layers by CSI division and previews exact room parameter writes before commit.",
                        "3-Tab Studio, 150-Row Paging & Cached Collectors: Delivers fast large-model scanning, Turkish-aware search, UiState persistence, and cooperative cancellation.",
                        "Open View, Command Bar & Printable A4 BOQ HTML: Opens 3D views directly and exports Light/Dark TR/EN HTML reports with embedded CSI SVG charts."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.room_3d_name",
                    toolId = "room_3d_name",
                    panel = "Room",
                    category = "room",
                    ribbonTitle = "3D Room Name",
                    turkishTitle = "3B Görünümler İçin Otomatik 3B Mahal Etiketi (Generic Model) Yerleştirme Stüdyosu",
                    englishTitle = "Automated 3D Room Label Placement Studio",
                    purposeTr = "3B kesit ve izometrik sunum görünümlerinde mahal adlarının, numaralarının ve alanlarının net okunması için her mahallin merkezine çakışma önlemeli 3B parametrik etiket yerleştirir ve günceller; O(N) doğrulama, Dry-Run önizleme ve 3B görünüm navigasyonu sunar.",
                    purposeEn = "Places and updates collision-aware parametric 3D Room Label families at each room center for 3D section and isometric presentations, with O(N) source verification, non-mutating Dry-Run preflight, and direct 3D view navigation.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Kapsamı (Seçili Mahaller veya Tüm Proje) seçin; tek geçişli kat önbelleği ve O(N) kaynak doğrulamasıyla yerleşime hazır mahaller listelenir.",
                        "Adım 2: 2 sekmeli kurumsal stüdyoda (Mahaller / Dry-Run Önizleme) Türkçe duyarlı arama, kat/durum filtreleri ve 150 satırlık sayfalama ile eklenecek, güncellenecek ve çakışma çözülecek etiketleri inceleyin.",
                        "Adım 3: Command Bar üzerinden 3B etiketleri iptal destekli Transaction içinde üretin; Görünüme Git (open_view) veya Yerleşik Etiketleri Seç ile 3B'de inceleyin ve CSV/XLSX/@media print HTML raporu alın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Choose Selected Rooms or Entire Project scope; single-pass level caching and O(N) verification prepare eligible room records instantly.",
                        "Step 2: Inspect the 2-tab workspace (Rooms / Dry-Run Preflight) with Turkish-aware search, level/status filters, and 150-row pagination to review new, updated, and collision-adjusted labels.",
                        "Step 3: Create or update 3D labels via the Command Bar with cooperative cancel support, jump to 3D via Open View or Select Placed Labels, and export CSV/XLSX or printable A4 HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Dry-Run Yerleşim Önizlemesi & O(N) Performans: Yeni yerleşim, güncelleme ve çakışma çözümleme sayılarını model değişmeden raporlar.",
                        "Gruplu Seçim/Temizlik & Rapor Menüleri + 150 Satır Sayfalama: Düz buton kalabalığı olmadan etiket temizleme, seçim, Türkçe arama ve UiState koruma sunar.",
                        "Command Bar, open_view & @media print Rapor: 3B görünümü doğrudan açar; Açık/Koyu tema ve TR/EN destekli A4 yazdırılabilir HTML raporu üretir."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Dry-Run Preflight & O(N) Verification: Previews create, update, and collision-resolution counts without mutating Revit.",
                        "Grouped Selection/Cleanup Dropdowns & 150-Row Paging: Eliminates button sprawl while providing Turkish search, filters, and UiState persistence.",
                        "Command Bar, Open View & Printable A4 HTML: Opens 3D views directly and generates Light/Dark TR/EN printable placement reports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.room_to_3d",
                    toolId = "room_to_3d",
                    panel = "Room",
                    category = "room",
                    ribbonTitle = "RoomTo3D",
                    turkishTitle = "Mahal Sınırlarından 3B Katı Hacim (FreeForm Family / DirectShape / Mass) Stüdyosu",
                    englishTitle = "Room-to-3D Volumetric Solid & Department Massing Studio",
                    purposeTr = "Mahallerin gerçek kapalı sınır eğrilerinden (iç boşluklar dahil) departman renkli 3B FreeForm Family (.rft), DirectShape veya Kütle (Mass) hacimleri üretir; O(N) çakışma indeksleme, Dry-Run hacimsel ve üzerine yazma önizlemesi ve Departman Renk Paleti sekmesi sunar.",
                    purposeEn = "Generates department-colored 3D FreeForm Family (.rft), DirectShape, or Mass volumetric solids from true room boundary loops (including inner holes), featuring O(N) conflict indexing, Dry-Run volumetric/overwrite preflight, and a Department Color Palette tab.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: 3 sekmeli stüdyoda (Kapsam/Motor & Kotlar, Mahaller & Dry-Run Çakışmaları, Departman Renk Paleti) mahal seçim yöntemini, 3B geometri motorunu ve alt/üst kot paylarını belirleyin.",
                        "Adım 2: O(N) ön-indeksli Dry-Run sekmesinde toplam hacmi (m³), mevcut family/örnek çakışmalarını ve Departman renk dağılımını 150 satırlık sayfalama ve Türkçe aramayla doğrulayın.",
                        "Adım 3: Command Bar üzerinden 3B hacimleri iptal destekli Transaction içinde oluşturun; Görünüme Git (open_view) / 3B'de Seç ile inceleyin ve CSV/XLSX/@media print A4 Hacim Raporu alın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Configure room scope, 3D geometry engine (FreeForm Family / DirectShape / Solid), and offsets in the 3-tab Studio.",
                        "Step 2: Review total volume (m³), O(N)-indexed family/instance overwrite conflicts, and department colors with 150-row pagination and Turkish-aware search in the Dry-Run tab.",
                        "Step 3: Build 3D shapes from the Command Bar with cooperative cancel support, jump to 3D via Open View / Select Created Shapes, and export CSV/XLSX or printable A4 volumetric HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "O(N) Çakışma İndeksleme & Dry-Run Hacimsel Önizleme: Mevcut family/instance çakışmalarını tek geçişte yakalar, korumalı veya üzerine yazmalı sonucu önizler.",
                        "3 Sekmeli Stüdyo & Departman Renk Paleti: Departman bazlı m²/m³ hacim dağılımı ve renk paletiyle sunuma hazır 3B kütleler üretir.",
                        "open_view, 3B İzolasyon & @media print Rapor: 3B görünümü açar, Command Bar + Açık/Koyu + TR/EN + yazdırılabilir A4 envanter raporu sunar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "O(N) Conflict Indexing & Volumetric Dry-Run: Pre-indexes existing families/instances in a single pass and previews guarded vs overwrite outcomes.",
                        "3-Tab Studio & Department Color Palette: Breaks down room volumes (m³) and department color coding cleanly before generation.",
                        "Open View, 3D Isolation & Printable A4 HTML: Launches 3D views directly with Command Bar, Light/Dark themes, TR/EN localization, and printable reports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "isolate_3d",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.auto_dimension",
                    toolId = "auto_dimension",
                    panel = "Annotation",
                    category = "annotation",
                    ribbonTitle = "Auto Dimension (Algorithm & AI)",
                    turkishTitle = "Algoritmik & AI Çok Katmanlı Mimari Plan ve Duvar Ölçülendirme Stüdyosu",
                    englishTitle = "Algorithmic & AI Multi-Tier Architectural Plan & Wall Auto-Dimension Studio",
                    purposeTr = "Plan görünümlerindeki duvarları, kapı/pencere boşluklarını, aks aralıklarını ve iç mahal net açıklıklarını 15 katmanlı mimari standartta (Detay, Aks/Bay, Cephe Toplam, Aks) algoritmik veya AI destekli otomatik ölçülendirir; sıfır-değişiklikli Test Layout (Dry-Run) ve izlenen ölçü satırları yönetimi sunar.",
                    purposeEn = "Automatically dimensions walls, door/window openings, grid bays, and interior room spans across 15 architectural tiers using algorithmic or AI modes, featuring zero-mutation rollback Test Layout (Dry-Run) and tracked owned-dimension management.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Kurumsal Hero ve 5 canlı KPI kartlı 3 sekmeli stüdyoda hedef plan görünümünü, duvar kapsamını ve daraltılabilir 15 katmanlı ölçü mimarisini seçin.",
                        "Adım 2: 'Test Layout (Dry-Run)' ile geçici Transaction içinde ölçüleri geri almalı simüle edin; 100 satırlık sayfalamalı izlenen ölçüler tablosunda Türkçe arama, durum filtresi ve Görünüme Git / Odaklan ile doğrulayın.",
                        "Adım 3: Command Bar üzerinden ölçüleri iptal korumalı Transaction içinde oluşturun veya yönetin; Raporlar menüsünden CSV, XLSX veya @media print Yönetici HTML Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Select target view, wall scope, dimension style, and collapsible 15-tier architectural layers inside the 3-tab Corporate Studio with 5 live KPI tiles.",
                        "Step 2: Run rollback-safe Test Layout (Dry-Run) to preview chains with zero model mutation; inspect tracked dimensions via Turkish-aware search, status filters, 100-row pagination, and Focus/Open View.",
                        "Step 3: Create or manage owned dimension rows from the Command Bar with cooperative cancel safety, and export CSV, XLSX, or printable Executive HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Geri Almalı Test Layout (Dry-Run) & 15 Katmanlı Mimari Panel: Modelde sıfır değişiklikle ölçü yerleşimini test eder; daraltılabilir katman kontrolüyle buton karmaşasını kaldırır.",
                        "İzlenen Ölçüler Yönetimi & Focus / open_view: Araç tarafından oluşturulan ölçü dizilerini listeler, arar, 100'erli sayfalar, odaklar veya güvenle kaldırır.",
                        "Dinamik TR/EN, Açık/Koyu Tema, Command Bar & Gruplu Raporlar: Canlı dil geçişi, UiState koruma ve CSV/XLSX/@media print HTML çıktısı sunar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Rollback Test Layout (Dry-Run) & Collapsible 15-Tier Panel: Tests multi-tier layout with zero model changes while keeping controls clean and grouped.",
                        "Tracked Dimension Inventory & Focus / Open View: Searches, paginates (100/page), focuses, opens target views, or safely removes tool-owned chains.",
                        "Dynamic TR/EN, Light/Dark, Command Bar & Reports Menu: Preserves UiState across reloads and exports CSV, XLSX, and printable Executive HTML."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "auto_remediation",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.dimension_inspector",
                    toolId = "dimension_inspector",
                    panel = "Annotation",
                    category = "annotation",
                    ribbonTitle = "Dimension Inspector",
                    turkishTitle = "ISO 128-30 Ölçü Okunabilirlik Denetçisi ve Otomatik Metin Şaşırtma (Auto-Stagger) Stüdyosu",
                    englishTitle = "ISO 128-30 Dimension Readability Auditor & Auto-Stagger Studio",
                    purposeTr = "Görünümdeki ölçü dizilerinde üst üste binen dar segment metinlerini, sahte değer ezmelerini (ValueOverride) ve eğri/eksik referansları ISO 128-30 Sağlık Puanı (0–100%, Not A–D) ile denetler; kullanıcı düzenlemelerini koruyan Dry-Run önizlemeli Auto-Stagger ve tek geçişli hızlı tarama sunar.",
                    purposeEn = "Audits crowded dimension segments, fake ValueOverrides, and skewed wall references with an ISO 128-30 Health Score (0–100%, Grade A–D) donut, offering pre-commit Dry-Run simulation for Auto-Stagger (preserving manual text edits) and ValueOverride resets with single-pass collectors.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: 3 sekmeli kurumsal stüdyoda (Denetim & Bulgular, Kurallar & Filtreler, Dry-Run Önizleme) ölçek bazlı dar segment eşiğini belirleyip tek geçişli taramayı çalıştırın.",
                        "Adım 2: ISO 128-30 Sağlık Donut grafiği, kategori çipleri, Türkçe arama ve 150 satırlık sayfalama ile sıkışık veya ezilmiş ölçüleri inceleyin; 'Dry-Run Önizle' ile şaşırtma veya ValueOverride sıfırlama etkisini görün.",
                        "Adım 3: Focus / open_view / İzole Et ile modelde doğrulayın; Command Bar üzerinden Auto-Stagger veya Override Temizleme uygulayın ve CSV, XLSX veya @media print A4 HTML Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Set the scale-aware short-segment threshold and scan the view in a single pass inside the 3-tab Studio (Audit & Findings, Rules & Filters, Dry-Run Preview).",
                        "Step 2: Review the ISO 128-30 Health Score donut, category pills, Turkish search, and 150-row table; run Dry-Run to preview Auto-Stagger (preserving user-modified positions) or ValueOverride resets.",
                        "Step 3: Inspect via Focus, Open View, or Hub Isolate; apply fixes from the Command Bar with cooperative cancel support and export CSV, XLSX, or printable A4 HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "ISO 128-30 Sağlık Puanı Donut & Tek Geçişli Motor: O(N^2) toplayıcıları ortadan kaldırır; okunabilirlik durumunu A–D harf notuyla puanlar.",
                        "Dry-Run Auto-Stagger & ValueOverride Sıfırlama: Elle düzenlenmiş ölçü yazılarını ('User Modified') koruyarak önizler ve boş seçim güvenliği (__NONE__) uygular.",
                        "Focus, open_view, İzolasyon & @media print Rapor: Command Bar, Açık/Koyu tema, TR/EN arayüz, UiState koruma ve CSV/XLSX/Yazdırılabilir HTML sunar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "ISO 128-30 Health Score Donut & Single-Pass Engine: Eliminates O(N^2) per-dimension collectors and grades drawing readability A–D.",
                        "Dry-Run Auto-Stagger & ValueOverride Reset: Preserves user-edited text offsets, enforces __NONE__ empty-selection safety, and previews geometry deltas.",
                        "Focus, Open View, Isolate & Printable HTML: Full Command Bar, Light/Dark themes, TR/EN localization, UiState persistence, and CSV/XLSX/A4 reports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "auto_remediation",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write",
                        "model_health"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.line_length",
                    toolId = "line_length_calculator",
                    panel = "Annotation",
                    category = "annotation",
                    ribbonTitle = "LineLength",
                    turkishTitle = "Çizgi Stili, Bağlı Zincir & 50 m Rulo Metraj (BOQ) Hesaplayıcı Stüdyosu",
                    englishTitle = "Line Style, Connected Chain & 50m Roll BOQ Calculator Studio",
                    purposeTr = "Görünüm veya proje genelindeki Detail Line ve Model Line elemanlarını bağlı zincir ve T-bağlantı topolojisiyle analiz ederek çizgi stili ve kat bazında toplam uzunlukları (m/mm/ft) ve +%5 fireli 50 m rulo metrajını (BOQ) hesaplar.",
                    purposeEn = "Analyzes Detail and Model Lines across active view or project scope with connected-chain and T-junction topology detection, reporting total lengths (m/mm/ft) and 50 m roll (+5% waste) BOQ summaries by Line Style and Level.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Kapsamı (Aktif Görünüm, Seçili Görünümler veya Tüm Proje) ve Çizgi Stillerini seçin; iptal destekli hesaplama ile Cobalt Hero ve 5 KPI kartı anında güncellenir.",
                        "Adım 2: 2 sekmeli stüdyoda (Zincirler & Topoloji Tablosu, Stil Özeti & 50 m Rulolar) stil/kat/topoloji/arama filtreleri ve 100 satırlık sayfalama ile inceleyin; Inspector üzerinden DetailLine sahibinin görünümüne (open_view) atlayın.",
                        "Adım 3: Command Bar ile çizgileri Revit'te seçin veya gruplu Raporlar menüsünden CSV, XLSX ve @media print A4 Yönetici BOQ HTML Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Pick scope (Active View, Selected Views, or Entire Project) and Line Styles to run cooperative-cancel length and topology calculation.",
                        "Step 2: Explore the 2-tab Studio (Chains & Topology Table, Style Summary & 50m Rolls) with quick filters and 100-row pagination; jump straight to DetailLine owner views via Inspector Open View.",
                        "Step 3: Select lines live in Revit via the Command Bar or export CSV, XLSX, and printable A4 Landscape Executive BOQ HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Bağlı Zincir Topolojisi & +%5 Fireli 50 m Rulo BOQ: Süpürgelik, kablo, derz veya tesisat izleri için stil bazlı rulo adetlerini otomatik hesaplar.",
                        "Inspector Geometri Önizleme & open_view: Seçili çizginin geometrisini önizler ve DetailLine kaynak görünümünü tek tıkla Revit'te açar.",
                        "Command Bar, 100 Satır Sayfalama & @media print Rapor: Açık/Koyu tema, TR/EN arayüz, UiState koruma ve CSV/XLSX/Yazdırılabilir HTML sunar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Connected-Chain Topology & 50m Roll (+5% Waste) BOQ: Computes style-level roll quantities for skirting, routing, and detail line takeoffs.",
                        "Inspector Preview & Direct Open View: Previews chain geometry and opens the owner view of any DetailLine directly in Revit.",
                        "Command Bar, 100-Row Paging & Printable A4 HTML: Includes Light/Dark themes, TR/EN localization, UiState persistence, and CSV/XLSX exports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.underlay_prep",
                    toolId = "underlay_view_prep",
                    panel = "View",
                    category = "view",
                    ribbonTitle = "Underlay View Prep",
                    turkishTitle = "Plan Görünümlerinde Altlık (Underlay), Çalışma Kopyası ve Crop Denetim Stüdyosu",
                    englishTitle = "Plan Underlay Audit, Working Copy & Crop Governance Studio",
                    purposeTr = "Hızlı açılış (Standby) ile tam model ve pafta kontrolü olmadan anında başlatılır; projedeki plan görünümlerini isteğe bağlı Pafta Yerleşim Kontrolü (varsayılan kapalı) ve görünüm şablonu kilidiyle birlikte tarar; sıfır-değişiklikli Dry-Run simülasyonuyla altlıkları (Underlay = None) temizler, çakışmasız çalışma kopyaları oluşturur ve Crop ayarlarını standartlaştırır.",
                    purposeEn = "Opens in instant Fast Standby (zero upfront plan/sheet scan) and audits plan views on demand with optional Sheet Placement Check (default OFF) and View Template lock inspection, offering zero-mutation Dry-Run simulations before clearing underlays, creating collision-free working copies, or applying crop rules.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Hızlı açılış sonrası görünüm kapsamı ve isteğe bağlı 'Pafta Yerleşim Kontrolü (Opsiyonel)' seçeneğini belirleyip 'Planları Tara / Yenile' ile 5 KPI ve plan tablosunu yükleyin.",
                        "Adım 2: Türkçe arama, durum/pafta filtreleri ve 150 satırlık sayfalamayla riskli planları belirleyin; satır içi Görünüme Git (open_view) ile kontrol edip 'Dry-Run Önizle' ile kopya adlarını ve atlanacak şablon kilitli/paftalı görünümleri doğrulayın.",
                        "Adım 3: Onay kapısı sonrası Command Bar üzerinden altlık temizliği, kopya üretimi veya Crop uygulamasını iptal destekli Transaction içinde çalıştırın ve CSV/XLSX/@media print A4 HTML Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Studio launches in Standby; configure View Scope and optional 'Sheet Placement Check (Optional)', then click 'Audit / Refresh Plans' to populate 5 KPIs and plan rows.",
                        "Step 2: Filter risky plans with Turkish search, status/sheet filters, and 150-row paging; inspect via inline Open View and run zero-mutation Dry-Run to check collision-free copy names and skips.",
                        "Step 3: Confirm and execute underlay clearing, copy creation, or crop updates from the Command Bar with cooperative cancel support, and export CSV, XLSX, or printable A4 HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Sıfır-Değişiklikli Dry-Run Simülasyonu & Pafta Tespiti: Paftadaki yüksek baskı riskli planları tek geçişte bulur; kopya isimlerini ve şablon kilidi atlamalarını önceden raporlar.",
                        "İptal Güvenliği (cancelled: true) & Satır İçi open_view: Uzun toplu görünüm işlemlerini güvenle durdurur ve herhangi bir planı doğrudan Revit'te açar.",
                        "Command Bar, 150 Satır Sayfalama & @media print Rapor: Açık/Koyu tema, TR/EN arayüz, UiState koruma ve CSV/XLSX/Yazdırılabilir HTML raporu üretir."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Zero-Mutation Dry-Run & Sheet Placement Detection: Flags high-risk sheeted underlays in one pass and previews collision-free copy names and lock skips.",
                        "Cooperative Cancel Safety & Inline Open View: Cleanly cancels long batches (`cancelled: true`) and jumps directly to any audited plan view.",
                        "Command Bar, 150-Row Paging & Printable A4 HTML: Features Light/Dark themes, TR/EN localization, UiState persistence, and CSV/XLSX exports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "auto_remediation",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.remove_categories",
                    toolId = "remove_categories",
                    panel = "View",
                    category = "view",
                    ribbonTitle = "RemoveCategories",
                    turkishTitle = "Görünüm ve Şablonlarda Toplu Kategori Gizleme (Bulk V/G Controller) Stüdyosu",
                    englishTitle = "Bulk View & View Template Category Visibility (V/G) Controller Studio",
                    purposeTr = "Seçilen Model, Anotasyon veya Analitik kategorileri birden fazla Görünüm Şablonunda (View Template) veya Görünümde tek seferde gizler/gösterir; Yapılandırılmış Dry-Run matrisi (gizlenecek / açılacak / şablon kilitli), Undo/Redo geçmişi, rol profilleri ve JSON ön-ayar desteği sunar.",
                    purposeEn = "Batch-hides or unhides Model, Annotation, and Analytical categories across multiple View Templates and Views with a Structured Dry-Run matrix (will-hide / will-unhide / already-set / template-locked), Undo/Redo stack, role presets, and JSON profiles.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: 3 sekmeli kurumsal V/G stüdyosunda (Kategoriler & Kapsam, Ön-Ayarlar & Profiller, Önizleme/Geçmiş & Dışa Aktarım) kategorileri ve hedef görünüm/şablonları seçin (veya rol ön-ayarı / JSON profili yükleyin).",
                        "Adım 2: Türkçe arama, Yalnız Gizli filtresi ve 150 satırlık sayfalama ile hedef listeyi süzün; satır içi Görünüme Git (open_view) ile doğrulayıp 'Dry-Run Önizle' ile şablon kilitli ve etkilenecek hücreleri kontrol edin.",
                        "Adım 3: Onay sonrası Command Bar üzerinden V/G değişikliklerini iptal destekli Transaction içinde uygulayın, Undo/Redo yığınından geri alın ve CSV/XLSX/@media print V/G Matris HTML Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Select categories and target Views/Templates (or load role presets / JSON profiles) inside the 3-tab Corporate V/G Studio.",
                        "Step 2: Filter with Turkish-aware search, hidden-only toggle, and 150-row paging; jump to non-template views via inline Open View and run Structured Dry-Run to inspect template locks and exact change counts.",
                        "Step 3: Confirm and apply visibility updates from the Command Bar with Undo/Redo history and cooperative cancel support, or export CSV, XLSX, and printable A4 V/G Matrix HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Yapılandırılmış Dry-Run & Şablon Kilidi Analizi: Her görünüm-kategori çiftini gizlenecek, açılacak, zaten ayarlı ve şablon kilitli olarak yazma öncesi sınıflandırır.",
                        "Undo/Redo Geçmiş Yığını, Rol Ön-Ayarları & JSON Profiller: Ofis V/G standartlarını kaydedip paylaşır ve işlemleri tek tıkla geri alır.",
                        "open_view, Command Bar & @media print Matris Raporu: Negatif BuiltInCategory Int64 güvenliği, Açık/Koyu tema, TR/EN arayüz ve A4 HTML/CSV/XLSX çıktısı sunar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Structured Dry-Run & Template-Lock Tracking: Classifies every view-category pair into will-hide, will-unhide, already-set, and template-locked before commit.",
                        "Undo/Redo Stack, Role Presets & JSON Profiles: Saves reusable office V/G profiles and provides instant in-studio Undo/Redo.",
                        "Open View, Command Bar & Printable V/G Matrix HTML: Int64 negative BuiltInCategory safe, with Light/Dark themes, TR/EN UI, and CSV/XLSX/A4 HTML export."
                    },
                    capabilities = new List<string>
                    {
                        "auto_remediation",
                        "dry_run",
                        "rollback_history",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.viewport_liner",
                    toolId = "viewport_liner",
                    panel = "Sheet",
                    category = "sheet",
                    ribbonTitle = "Viewport Line",
                    turkishTitle = "Paftalar Arası Plan Hizalama, Kayma (Drift) Denetimi ve Sınır Stili Stüdyosu",
                    englishTitle = "Cross-Sheet Viewport Alignment, Drift Audit & Boundary Style Studio",
                    purposeTr = "Açılışta yalnızca hızlı pafta listesini yükleyip kullanıcı pafta seçtiğinde görünümleri talep üzerine (On-Demand) tarar; farklı paftalardaki plan görünümlerini (Viewport) referans paftayla birebir aynı koordinata hizalar, kaymaları (dx/dy mm) denetler, sabitleme (Pin) korumalı Hizalama Dry-Run ve Sınır Çizgisi Stili Dry-Run önizlemeleriyle güvenli pafta standardizasyonu sağlar.",
                    purposeEn = "Loads only a lightweight sheet list at startup and inspects viewports strictly on demand for selected sheet(s); aligns plan Viewports across sheets to a master reference coordinate, audits drift (dx/dy mm), and provides zero-mutation Alignment and Boundary-Style Dry-Run previews with explicit confirmation.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Açılışta hızlıca yüklenen Pafta Listesi'nden bir veya birden çok pafta seçip görünümleri talep üzerine tarayın (veya gerekirse 'Tüm Paftaları Tara'ya basın) ve tolerans (mm) eşiğini belirleyin.",
                        "Adım 2: Arama, durum/pafta filtreleri ve 100 satırlık sayfalama ile kaymış viewport'ları inceleyin; satır içi Paftayı Aç / Görünümü Aç (open_sheet / open_view) ile kontrol edip Hizalama veya Sınır Stili Dry-Run önizlemesini çalıştırın.",
                        "Adım 3: Sabitli (Pinned) viewport korumalı dx/dy mm fark tablosunu onaylayıp Command Bar üzerinden tek Transaction içinde uygulayın ve CSV/XLSX/@media print A4 Pafta Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Pick one or more sheet(s) from the fast-loading Sheet Catalog to inspect placed viewports on demand (or click 'Audit All Sheets' when desired) and set the drift tolerance (mm).",
                        "Step 2: Filter drifted viewports with search, status/sheet filters, and 100-row pagination; jump via inline Open Sheet / Open View and preview Alignment or Boundary-Style Dry-Run deltas.",
                        "Step 3: Review before/after dx/dy mm shifts (with pinned-viewport protection), confirm via the Command Bar with cooperative cancel support, and export CSV, XLSX, or printable A4 HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Hızlı Pafta Listesi & Talep Üzerine Görünüm Tarama: Büyük modellerde açılışta tüm pafta viewport'larını taramadan anında açılır, yalnız seçili pafta görünümlerini denetler.",
                        "Hizalama (dx/dy mm) & Sınır Stili Dry-Run Önizlemesi: Sabitli (Pinned) viewport'ları otomatik koruyarak tüm koordinat ve çizgi stili değişikliklerini önceden doğrular.",
                        "Command Bar, Doğrudan Paftayı Aç / Görünümü Aç, Açık/Koyu Tema & @media print Rapor: TR/EN arayüz ve pafta kayma/sağlık puanı içeren CSV/XLSX/Yazdırılabilir A4 HTML raporu üretir."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Fast Sheet Catalog & On-Demand Viewport Scanning: Opens instantaneously in huge models without scanning every sheet upfront; scans viewports only for selected sheet(s).",
                        "Alignment (dx/dy mm) & Boundary-Style Dry-Run: Protects pinned viewports automatically and previews exact coordinate or line-style updates before commit.",
                        "Command Bar, Direct Open Sheet / Open View, Light/Dark & Printable A4 HTML: Full TR/EN localization with CSV, XLSX, and executive drift/sheet audit HTML reports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "auto_remediation",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.room_book",
                    toolId = "room_book_autopilot",
                    panel = "Sheet",
                    category = "sheet",
                    ribbonTitle = "Room Book Autopilot",
                    turkishTitle = "Mahal Föyü, 4 Yön İç Cephe ve Etkileşimli Pafta Yerleşim Stüdyosu (Room Book Autopilot)",
                    englishTitle = "Automated Room Book Sheet, 4-Way Interior Elevation & Interactive Layout Studio",
                    purposeTr = "Seçili veya tüm mahaller için Plan Callout, Tavan (RCP) Callout, 4 yönlü (N/E/S/W) İç Cephe Görünüşleri ve Mahal Bitiş Özeti notunu seçili antet (TitleBlock) üzerine ölçek kilidi (1:20–1:100) ve etkileşimli 2B SVG sürükle-bırak/yer değiştirme önizlemesiyle otomatik Mahal Föyü paftalarına yerleştirir.",
                    purposeEn = "Automates Room Book sheet generation with Plan Callout, RCP Callout, 4-way N/E/S/W Interior Elevations, and Finish Summary notes packed onto selected TitleBlocks, featuring 1:20–1:100 scale-lock protection, interactive 2D SVG drag-and-drop/slot-swap blueprints, and Dry-Run sheet breakdowns.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Kapsamı (Tüm Mahaller, Islak Hacimler, Kat Bazlı, Seçili), anteti, görünüm şablonlarını ve ölçeği (1:20–1:100; VIEW_SCALE kilidi korumalı) seçin; kat filtresi ve 150 satırlık sayfalama ile mahalleri belirleyin.",
                        "Adım 2: Canlı 2B SVG Pafta Önizlemesinde slotları sürükleyip bırakın veya yer değiştirin; sağdaki Dry-Run sekmesinde üretilecek pafta, görünüm ve kaplama özet planını modeli değiştirmeden kontrol edin.",
                        "Adım 3: Command Bar üzerinden 'Mahal Föyü Paftalarını Oluştur' ile tek TransactionGroup içinde üretimi tamamlayın; Paftayı Aç (open_view) ile inceleyin ve CSV/XLSX/@media print A4 Mahal Föyü Raporu alın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Pick room scope, TitleBlock, view templates, and scale (1:20–1:100 with VIEW_SCALE lock protection), filtering candidates via Level filter and 150-row pagination.",
                        "Step 2: Customize viewport placement via interactive 2D SVG blueprint drag-and-drop / slot swapping, and inspect the exact sheet/view creation plan in the Dry-Run tab.",
                        "Step 3: Execute atomic TransactionGroup sheet creation from the Command Bar with cooperative cancel support, jump to created sheets via Open View, and export CSV/XLSX or printable A4 HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Etkileşimli 2B SVG Sürükle-Bırak / Slot Takası & 1:20 Ölçek Kilidi: Plan, RCP, 4 yön iç cephe ve özet notunu 5 mm ızgarayla düzenler; 2x2 WC dizilimi ve şablon ölçek kilidi koruması sağlar.",
                        "Dry-Run Pafta Planı Sekmesi & open_view: Üretilecek tüm pafta numaralarını ve görünümleri önceden özetler, oluşan paftayı doğrudan Revit'te açar.",
                        "Command Bar, Açık/Koyu Blueprint Teması & @media print Rapor: TR/EN arayüz, UiState koruma ve CSV/XLSX/Yazdırılabilir A4 kaplama + pafta raporu sunar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Interactive 2D SVG Drag-and-Drop / Slot Swap & 1:20 Scale Lock: Adjusts Plan, RCP, N/E/S/W elevations, and notes with 5 mm snap, 2x2 wet-room packing, and VIEW_SCALE unlock safety.",
                        "Dry-Run Plan Tab & Direct Open View: Previews every sheet number and viewport before commit and opens newly created sheets directly in Revit.",
                        "Command Bar, Dark-Safe Blueprint & Printable A4 HTML: Full TR/EN localization, UiState persistence, cooperative cancellation, and CSV/XLSX/A4 reports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.logo_to_vector",
                    toolId = "logo_to_vector",
                    panel = "Sheet",
                    category = "sheet",
                    ribbonTitle = "Logo To Vector",
                    turkishTitle = "Pafta & Antet Logosu Vektörleştirme Stüdyosu (VTracer 1.0 MIT — FilledRegion & Annotation Family)",
                    englishTitle = "Sheet & Title Block Logo Vectorizer Studio (VTracer 1.0 MIT — FilledRegion & Annotation Family)",
                    purposeTr = "Pafta, antet (.rfa) veya dış dosya (PNG, JPEG, BMP, TIFF) içindeki raster logoları gömülü MIT VTracer 1.0 motoruyla Revit ShortCurveTolerance korumalı pürüzsüz FilledRegion katmanlarına veya taşınabilir Generic Annotation (.rfa) familyasına dönüştürür; Dry-Run etki önizlemesi, onay kapısı ve yazdırılabilir A4 vektör raporu sunar.",
                    purposeEn = "Converts raster logos from selected ImageInstances, project Sheets/Views/Title Blocks (.rfa), or external PNG/JPEG/BMP/TIFF files via the embedded MIT VTracer 1.0 engine into smooth Revit ShortCurveTolerance-safe FilledRegion groups or portable Generic Annotation (.rfa) families, with Dry-Run impact previews and printable A4 reports.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: Kaynağı seçin — aktif seçimdeki ImageInstance, Pafta & Antet tarayıcısı (arama, host filtresi, 25'li sayfalama ve open_view) veya dış PNG/JPEG/BMP/TIFF dosyası yükleyin.",
                        "Adım 2: VTracer ön-ayarını (Logo Dengeli, Keskin Düz Renk, Yüksek Detay, Siyah-Beyaz), kenar-BFS arka plan temizliğini ve tıklanabilir renk paletini canlı SVG sahnesinde ayarlayın.",
                        "Adım 3: 'Dry-Run & Onay' sekmesinde FilledRegion/Tip sayılarını, hedef mm boyutunu ve Title Block yeniden yükleme / kaynak silme riskini onaylayıp Command Bar üzerinden uygulayın; SVG veya @media print A4 Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Choose source — selected ImageInstance, Project Sheet/Title Block scanner (with search, host filter, 25-item paging, and inline Open View), or external PNG/JPEG/BMP/TIFF upload.",
                        "Step 2: Tune VTracer presets, edge-BFS background removal, and clickable color palette exclusions in the live sanitized SVG stage.",
                        "Step 3: Review Dry-Run impact (FilledRegion/type count, mm dimensions, TitleBlock reload / delete-original guard), confirm via the Command Bar with cancel support, and export SVG or printable A4 HTML reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "Gömülü VTracer 1.0 MIT & Revit ShortCurveTolerance Koruması: Harici kurulum gerekmeden 0.88 mm altı mikro eğrileri temizler, harf içi delikleri (O, A, R) doğru yuvalar ve Title Block (.rfa) antetini otomatik Reload eder.",
                        "Dry-Run Etki Önizleme & Onay Kapısı: FilledRegion Grubu veya Generic Annotation (.rfa) çıktısının tam Revit etkisini ve orijinal raster aksiyonunu yazma öncesi onaylatır.",
                        "Command Bar, open_view, SVG & @media print A4 Rapor: Açık/Koyu tema, TR/EN arayüz, UiState koruma ve vektör katman/palet özetli yazdırılabilir HTML raporu sunar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "Embedded MIT VTracer 1.0 & ShortCurveTolerance Sanitizer: Zero external prerequisites; cleans sub-0.88 mm micro-curves, nests letter holes accurately, and auto-reloads Title Block (.rfa) families.",
                        "Dry-Run Impact Preview & Confirm Gate: Previews exact FilledRegion/Type creations or Generic Annotation (.rfa) output plus source-image disposition before commit.",
                        "Command Bar, Open View, SVG & Printable A4 HTML: Includes Light/Dark themes, TR/EN localization, UiState persistence, SVG download, and printable executive HTML reports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "transaction_write",
                        "family_authoring",
                        "svg_export",
                        "html_report",
                        "printable_report"
                    },
                    htmlReportSupported = true
                },
                new MasterGuideToolEntry
                {
                    canonicalId = "solve.capitalizer",
                    toolId = "capitalizer",
                    panel = "Text",
                    category = "text",
                    ribbonTitle = "Capitalizer",
                    turkishTitle = "Türkçe Alfabe Duyarlı (İ/ı) 19 Gruplu / 13 Modlu Metin Standardizasyon Stüdyosu",
                    englishTitle = "Turkish-Aware (İ/ı) 19-Group / 13-Mode Text & BIM Terminology Standardization Studio",
                    purposeTr = "Projedeki 19 farklı eleman grubundaki TextNote ve metin parametrelerini kalın/italik/liste biçimlendirmesini ve GroupId güvenliğini koruyarak Türkçe alfabe duyarlı (i->İ, I->ı) 13 modda standartlaştırır; BIM terminoloji/mojibake (m²/m³) denetimi, canlı 13 modlu deneme alanı ve onay kapılı Dry-Run etki simülasyonu sunar.",
                    purposeEn = "Standardizes TextNotes and parameters across 19 project groups in 13 Turkish-aware (i->İ, I->ı) case modes while preserving rich-text formatting and GroupId safety, featuring BIM terminology/mojibake (m²/m³) auditing, a live 13-mode playground, and Dry-Run confirmation gates.",
                    workflowStepsTr = new List<string>
                    {
                        "Adım 1: 3 sekmeli kurumsal stüdyoda (İnceleme & Fark, Canlı 13 Mod Deneme Alanı, Dry-Run & Dışa Aktarım) kapsamı, 19 eleman grubundan hedefleri ve 13 harf/terminoloji modundan birini seçin.",
                        "Adım 2: Kategori/durum/arama filtreleri, 100 satırlık sayfalama ve satır içi Görünüme Git (open_view) ile eski-yeni metin farklarını ve m²/m³/mojibake düzeltmelerini inceleyin.",
                        "Adım 3: Dry-Run sekmesinde etki özetini onay kapısıyla doğrulayıp Command Bar üzerinden iptal destekli Transaction içinde uygulayın; CSV, XLSX veya @media print A4 Fark Raporu dışa aktarın."
                    },
                    workflowStepsEn = new List<string>
                    {
                        "Step 1: Choose scope, target categories across 19 project groups, and one of 13 Turkish-aware case modes in the 3-tab Corporate Studio (Review & Diff, Live Playground, Dry-Run & Export).",
                        "Step 2: Inspect before/after diffs and BIM terminology/mojibake fixes with category/status/search filters, 100-row pagination, and inline Open View jumps.",
                        "Step 3: Review and check the Dry-Run confirmation gate before applying from the Command Bar with cooperative cancel support, or export CSV, XLSX, and printable A4 diff reports."
                    },
                    buttonHighlightsTr = new List<string>
                    {
                        "19 Grup / 13 Mod + Canlı Deneme Alanı & BIM Terminoloji Denetimi: Rich-text biçimini koruyarak Türkçe İ/ı dönüşümü ve m²/m³/mojibake temizliği yapar.",
                        "Dry-Run Etki Simülasyonu & Onay Kapısı: Değişecek eleman ve görünüm sayısını önceden doğrular, GroupId içindeki öğeleri güvenle korur.",
                        "open_view, Command Bar & @media print Rapor: Açık/Koyu tema, TR/EN arayüz, UiState koruma ve CSV/XLSX/Yazdırılabilir A4 Fark & Terminoloji raporu sunar."
                    },
                    buttonHighlightsEn = new List<string>
                    {
                        "19 Groups / 13 Modes + Live Playground & BIM Terminology Audit: Preserves rich-text formatting while normalizing Turkish İ/ı casing and m²/m³/mojibake errors.",
                        "Dry-Run Impact Simulation & Confirm Gate: Previews exact change scope with an explicit confirmation gate and GroupId safety protection.",
                        "Open View, Command Bar & Printable A4 HTML: Jumps to reviewed views/sheets and exports CSV, XLSX, and printable executive diff reports."
                    },
                    capabilities = new List<string>
                    {
                        "live_selection",
                        "auto_remediation",
                        "dry_run",
                        "open_view",
                        "command_bar",
                        "dark_mode",
                        "bilingual_tr_en",
                        "csv_export",
                        "html_report",
                        "printable_report",
                        "transaction_write"
                    },
                    htmlReportSupported = true
                }
            };

            // The four role playbooks (BIM coordinator, architectural team, documentation/sheet
            // team, quantity takeoff team) each list four steps. Each step's number is stored
            // explicitly in its step field as 1 to 4, so the order of the steps in the list and
            // their numbering are independent; keep them aligned when you edit. Playbooks carry
            // only Turkish text (roleTitleTr, roleSubtitleTr, actionTr) and have no English
            // fields, unlike tool entries. A playbook names tools only through toolId and
            // canonicalId strings that copy values from s_tools. Nothing here checks that those
            // ids resolve to an existing tool.
            s_playbooks = new MasterGuidePlaybookEntry[]
            {
                new MasterGuidePlaybookEntry
                {
                    // A step's id pair names exactly one tool, but its actionTr text can mention
                    // several. The architectural team's step 4 describes both 3D Room Name and
                    // RoomTo3D, yet its ids point only to room_3d_name. The documentation team's
                    // step 4 mentions five tools but carries the viewport_liner ids. Anything that
                    // works from ids, such as a link or a lookup, reaches only that one tool; the
                    // others appear only as prose. enterprise_bim_auditor / solve.enterprise75 is
                    // referenced twice, at step 3 here and at step 4 of the quantity takeoff
                    // playbook, so one tool can appear in more than one role.
                    roleId = "bim_coordinator",
                    roleTitleTr = "BIM Koordinatörü & Kalite Kontrol (QA/QC & Clash)",
                    roleSubtitleTr = "Bağlı MEP Rezervasyonları, ISO 19650 İsimlendirme & Rollback, 5 Disiplinli 75 Motor ve Sağlık Denetimi",
                    steps = new List<MasterGuidePlaybookStep>
                    {
                        new MasterGuidePlaybookStep { step = 1, toolId = "wall_openings_by_elements", canonicalId = "solve.wall_openings", actionTr = "Wall Penetrations ile bağlı MEP geçişlerini tek geçişte tarayın, Dry-Run + BWK damga önizlemesi yapın, Box-Out birleştirin ve BCF 2.1 / A4 raporu alın." },
                        new MasterGuidePlaybookStep { step = 2, toolId = "template_naming_controller", canonicalId = "solve.naming_controller", actionTr = "Naming Controller ile Family, Sistem Tipi, Malzeme ve Görünüm/Pafta adlarını ISO 19650 sözlüğüyle Dry-Run önizleyip uygulayın; gerekirse Rollback geçmişiyle geri alın." },
                        new MasterGuidePlaybookStep { step = 3, toolId = "enterprise_bim_auditor", canonicalId = "solve.enterprise75", actionTr = "Enterprise BIM Auditor 5 Disiplin Alt Stüdyosu ve Hub üzerinden 75 motoru çalıştırın; MODEL_FIX ve AUDIT_STAMP ayrımıyla güvenli otomatik onarım uygulayın." },
                        new MasterGuidePlaybookStep { step = 4, toolId = "model_health_auditor", canonicalId = "solve.health", actionTr = "Model Health Auditor ile Worksharing Sorumlu (Owner) ve Yeni Uyarı delta filtreleriyle uyarıları temizleyip tarihçe grafiği ve @media print Yönetici Raporu üretin." }
                    }
                },
                new MasterGuidePlaybookEntry
                {
                    roleId = "architectural_team",
                    roleTitleTr = "Mimari Proje & Mahal İnce İşler Ekibi",
                    roleSubtitleTr = "Mahal Parametre Senkronizasyonu, Dry-Run Kontrollü 3B Kaplama Modelleme, Etiketleme ve Kütle Üretimi",
                    steps = new List<MasterGuidePlaybookStep>
                    {
                        new MasterGuidePlaybookStep { step = 1, toolId = "room_parameter_synchronizer", canonicalId = "solve.room_sync", actionTr = "Room Parameter Synchronizer ile mahallerin Döşeme/Duvar/Tavan kaplama kodlarını Dry-Run fark önizlemesiyle senkronize edin ve Duvar Yangın/Akustik denetimini görün." },
                        new MasterGuidePlaybookStep { step = 2, toolId = "finish_by_room_data", canonicalId = "solve.finish_by_room", actionTr = "Finish By Room Data 3 sekmeli stüdyosunda Dry-Run + QTO önizlemesi sonrası mahal bitiş kodlarından otomatik 3B döşeme, duvar ve tavan kaplamalarını üretin." },
                        new MasterGuidePlaybookStep { step = 3, toolId = "change_finishes", canonicalId = "solve.change_finishes", actionTr = "Change Finishes ile Mahal Listesi (Schedule) revizyonlarını ortak eleman çakışma analizi ve Dry-Run onayıyla mevcut 3B kaplama ve süpürgelik tiplerine yansıtın." },
                        new MasterGuidePlaybookStep { step = 4, toolId = "room_3d_name", canonicalId = "solve.room_3d_name", actionTr = "3D Room Name ve RoomTo3D ile Dry-Run önizlemeli 3B mahal etiketleri ve departman renkli 3B hacim kütleleri oluşturup open_view ile 3B'de inceleyin." }
                    }
                },
                new MasterGuidePlaybookEntry
                {
                    roleId = "documentation_sheet_team",
                    roleTitleTr = "Uygulama Projesi, Ölçülendirme & Pafta Ekibi",
                    roleSubtitleTr = "Altlık & V/G Temizliği, 15 Katmanlı Otomatik Ölçü, ISO 128-30 Şaşırtma, Mahal Föyü, Logo Vektör ve Pafta Hizalama",
                    steps = new List<MasterGuidePlaybookStep>
                    {
                        new MasterGuidePlaybookStep { step = 1, toolId = "underlay_view_prep", canonicalId = "solve.underlay_prep", actionTr = "Underlay View Prep ve RemoveCategories ile paftalı planlardaki altlıkları ve kalabalık kategorileri Dry-Run + şablon kilidi analiziyle güvenle temizleyin." },
                        new MasterGuidePlaybookStep { step = 2, toolId = "auto_dimension", canonicalId = "solve.auto_dimension", actionTr = "Auto Dimension (15 katman + Test Layout) ve AI QC Checker (7 disiplin + Yapılandırılmış Dry-Run) ile ölçüleri oluşturup çizim kalitesini denetleyin." },
                        new MasterGuidePlaybookStep { step = 3, toolId = "dimension_inspector", canonicalId = "solve.dimension_inspector", actionTr = "Dimension Inspector ISO 128-30 puanlaması ve Dry-Run önizlemesiyle dar ölçü yazılarını otomatik şaşırtın (Auto-Stagger) ve ValueOverride eziklerini sıfırlayın." },
                        new MasterGuidePlaybookStep { step = 4, toolId = "viewport_liner", canonicalId = "solve.viewport_liner", actionTr = "Wall Elevations (çoklu pafta), Room Book Autopilot (Mahal Föyü), Logo To Vector (VTracer), Viewport Line ve Capitalizer ile tüm pafta ve metin teslimatını tamamlayın." }
                    }
                },
                new MasterGuidePlaybookEntry
                {
                    roleId = "quantity_takeoff_team",
                    roleTitleTr = "Metraj, Keşif (BOQ) & Sürdürülebilirlik Ekibi",
                    roleSubtitleTr = "Doğrulanmış Net/Brüt Duvar Alanı, CSI Mahal Malzeme BOQ, 50 m Rulo Çizgi Metrajı ve 5D/Karbon Analizi",
                    steps = new List<MasterGuidePlaybookStep>
                    {
                        new MasterGuidePlaybookStep { step = 1, toolId = "wall_area_calculator", canonicalId = "solve.wall_area", actionTr = "Wall Area Calculator ile Kat/Duvar Tipi kırılımını, tuğla/sıva BOQ hesabını ve doğrulanmış net/brüt duvar alanlarını Dry-Run önizlemeli olarak raporlayın." },
                        new MasterGuidePlaybookStep { step = 2, toolId = "room_material_collector", canonicalId = "solve.room_materials", actionTr = "Room Material Collector ile CSI MasterFormat bazlı duvar, döşeme ve tavan malzeme metrajlarını CSV/XLSX ve @media print A4 HTML raporu olarak çıkarın." },
                        new MasterGuidePlaybookStep { step = 3, toolId = "line_length_calculator", canonicalId = "solve.line_length", actionTr = "LineLength ile bağlı zincir topolojisi ve +%5 fireli 50 m rulo hesabıyla çizgi stili/kat bazında süpürgelik, derz ve tesisat izi metrajını oluşturun." },
                        new MasterGuidePlaybookStep { step = 4, toolId = "enterprise_bim_auditor", canonicalId = "solve.enterprise75", actionTr = "Enterprise BIM Auditor Statik/5D/FM ve Mimari/ESG alt stüdyolarından QTO Cost Estimator, BOQ Reconciliation ve Embodied Carbon (A1–A3 LCA) motorlarını çalıştırın." }
                    }
                }
            };

            // The engine catalog holds 75 entries: waves 1 through 15, five engines per wave,
            // listed in ascending wave order. That ordering is held only by array position. The
            // wave field does not enforce it, so a new engine should go at the end of its wave's
            // block. Seven domain keys are used, and each entry repeats the Turkish label that
            // belongs to its key. For example, mep_coordination always carries "MEP & Disiplinler
            // Arası Koordinasyon", and sustainability_performance appears only once, on the RT60
            // engine. A changed label therefore has to be edited in every entry that shares that
            // key. Engine records, like playbooks, have Turkish text fields only.
            s_engines = new MasterGuideEngineEntry[]
            {
                new MasterGuideEngineEntry
                {
                    // engineId is the string that tool prose refers to. The enterprise75 tool
                    // entry names sheet_viewport_audit, titleblock_sheet_margin_audit and
                    // transmittal_readiness_audit, which match ids in waves 1, 12 and 5.
                    // supportsRemediation is false for exactly six engines: executive_report,
                    // audit_snapshot_diff, master_bim_coordinator, enterprise_55_engine_registry,
                    // bep_compliance_scorecard_generator and enterprise_75_engine_catalog. Even
                    // those six still fill remediationTr, describing reporting output instead of a
                    // fix. So whether remediation is offered must be read from the boolean, not
                    // from whether remediationTr is empty. The standard field is free display text
                    // and is not parsed anywhere here.
                    engineId = "remediation_planner",
                    wave = 1,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "ISO 19650-2 / Automated BIM QA",
                    supportsRemediation = true,
                    titleTr = "Otomatik Model İyileştirme Planlayıcısı (Remediation Planner)",
                    purposeTr = "Modeldeki yerleşmemiş odaları, aktif altlıkları (underlay), hizasız viewport'ları ve eksik Mark kodlarını tek planda toplar.",
                    howItWorksTr = "Revit belgesini tarayarak 4 aşamalı güvenli bir Transaction düzeltme planı çıkarır ve tek tıkla uygular.",
                    targetElementsTr = "Rooms, Plan Views (ViewPlan), Viewports, Walls/Doors",
                    remediationTr = "Yerleşmemiş odaları siler, altlıkları temizler, eksik Mark parametrelerini doldurur ve pafta görünümlerini hizalar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "sheet_viewport_audit",
                    wave = 1,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "NCS / ISO 128 Sheet Layout",
                    supportsRemediation = true,
                    titleTr = "Pafta ve Viewport Hizalama Denetçisi (Sheet & Viewport Audit)",
                    purposeTr = "Paftalar (Sheets) üzerindeki kat planı görünümlerinin (Viewports) X/Y koordinat kaymalarını ve boş paftaları tespit eder.",
                    howItWorksTr = "Referans paftadaki viewport merkezini baz alarak diğer paftalardaki kaymaları (drift) hesaplar.",
                    targetElementsTr = "ViewSheet, Viewport, TitleBlocks",
                    remediationTr = "Kaymış viewport'ları referans pafta merkezine otomatik hizalar (Align Viewports)."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "room_finish_analytics",
                    wave = 1,
                    domain = "spatial_architecture",
                    domainLabelTr = "Mekansal Mimari & Mahal Analizi",
                    standard = "BOMA / Architectural Finish QA",
                    supportsRemediation = true,
                    titleTr = "Oda & Mahal Bitiş Analitiği (Room & Finish Analytics)",
                    purposeTr = "Mahallerin alan, hacim, tavan yüksekliği ve döşeme/duvar/tavan kaplama (finish) parametrelerinin eksiksizliğini denetler.",
                    howItWorksTr = "OST_Rooms elemanlarını tarar; yerleşmemiş, alanı 0 olan veya kaplama bilgisi eksik mahalleri raporlar.",
                    targetElementsTr = "Rooms (OST_Rooms)",
                    remediationTr = "Yerleşmemiş/fazla odaları temizler ve eksik kaplama parametrelerini varsayılan şablonla tamamlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "wall_coordination_audit",
                    wave = 1,
                    domain = "spatial_architecture",
                    domainLabelTr = "Mekansal Mimari & Mahal Analizi",
                    standard = "IBC Partition & Envelope QA",
                    supportsRemediation = true,
                    titleTr = "Duvar & Kabuk Koordinasyon Denetçisi (Wall Coordination)",
                    purposeTr = "Duvarların üst/alt kot bağlantılarını, Room Bounding durumlarını, yangın dayanımı ve eksen sapmalarını kontrol eder.",
                    howItWorksTr = "OST_Walls elemanlarının geometri, eksen açısı ve parametre bütünlüğünü analiz eder.",
                    targetElementsTr = "Walls (OST_Walls), WallTypes",
                    remediationTr = "Eksik duvar Mark/sınıflandırma verilerini doldurur ve koordinasyon sorunlu duvarları seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "executive_report",
                    wave = 1,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "BEP Executive KPI Dashboard",
                    supportsRemediation = false,
                    titleTr = "Yönetici BIM Kalite Panosu (Executive KPI Bundle)",
                    purposeTr = "Tüm temel kalite kapılarının sonuçlarını birleştirerek proje yöneticisi için A+ ile D arasında harf notu ve özet rapor üretir.",
                    howItWorksTr = "Model sağlığı, görünüm hazırlığı, ölçülendirme, pafta ve mahal denetimlerini ağırlıklı puanlar.",
                    targetElementsTr = "Tüm Proje Modeli (Multi-Domain)",
                    remediationTr = "Raporlama ve JSON/HTML dışa aktarım motorudur."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "template_compliance",
                    wave = 2,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "BEP View Template Standard",
                    supportsRemediation = true,
                    titleTr = "Görünüm Şablonu ve İsimlendirme Uyumu (Template Compliance)",
                    purposeTr = "Görünüm ve paftaların BEP isimlendirme kurallarına ve View Template atamalarına uygunluğunu denetler.",
                    howItWorksTr = "Tüm View ve ViewSheet elemanlarında ViewTemplateId ve önek/sonek kurallarını kontrol eder.",
                    targetElementsTr = "Views, ViewTemplates, ViewSheets",
                    remediationTr = "Standart dışı görünüm isimlerini ve şablon atamalarını düzeltir."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "parameter_matrix_audit",
                    wave = 2,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "LOIN / EN 17412-1 Data Completeness",
                    supportsRemediation = true,
                    titleTr = "LOIN / Parametre Doluluk Matrisi (Parameter Completeness)",
                    purposeTr = "EN 17412-1 (LOIN) kapsamında elemanlarda zorunlu olan Mark, Type Mark, Fire Rating, Assembly Code parametrelerini kontrol eder.",
                    howItWorksTr = "Kategori bazlı zorunlu parametre sözlüğünü model elemanlarıyla karşılaştırıp doluluk yüzdesi çıkarır.",
                    targetElementsTr = "Walls, Doors, Windows, Rooms, MEP Elements",
                    remediationTr = "Boş kalan seri numarası / Mark değerlerini otomatik üretir."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "qto_variance_audit",
                    wave = 2,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "RICS NRM / Uniformat II QTO",
                    supportsRemediation = true,
                    titleTr = "Metraj (QTO) ve Alan/Hacim Sapma Denetçisi",
                    purposeTr = "Modeldeki elemanların geometrik alan/uzunluk/hacim değerlerindeki aşırı uç (outlier) veya sıfır metraj hatalarını yakalar.",
                    howItWorksTr = "Kategori bazında ortalama ve standart sapma hesaplayarak metrajı bozan hatalı elemanları işaretler.",
                    targetElementsTr = "Walls, Floors, Ceilings, Roofs, Curves",
                    remediationTr = "Metraj hatası olan elemanları listede işaretler ve 3B görünümde seçmenizi sağlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "annotation_collision_audit",
                    wave = 2,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "ISO 128 Legibility & Tag Collision",
                    supportsRemediation = true,
                    titleTr = "Etiket ve Yazı Çakışma Denetçisi (Annotation Collision)",
                    purposeTr = "Aktif görünümde üst üste binen (çakışan) etiketleri (Tags) ve yazı notlarını (TextNotes) tespit eder.",
                    howItWorksTr = "2B BoundingBox kesişim algoritmasıyla görünümdeki tüm anotasyon kutularını karşılaştırır.",
                    targetElementsTr = "IndependentTags, TextNotes, Dimensions",
                    remediationTr = "Çakışan etiketleri görünümde seçer ve odaklanır."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "audit_snapshot_diff",
                    wave = 2,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "CDE Longitudinal Drift Tracking",
                    supportsRemediation = false,
                    titleTr = "Tarihsel Model Kalite Karşılaştırıcısı (Audit Snapshot Diff)",
                    purposeTr = "Modelin önceki denetim kaydı (snapshot) ile bugünkü durumu arasındaki puan ve hata farklarını (trend) gösterir.",
                    howItWorksTr = "JSON tabanlı denetim geçmişini okuyarak hangi kategoride iyileşme veya gerileme olduğunu hesaplar.",
                    targetElementsTr = "Denetim Geçmişi (Audit History JSON)",
                    remediationTr = "Kalite trendini raporlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "offline_qc_rules",
                    wave = 3,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "Deterministic Drawing QC",
                    supportsRemediation = true,
                    titleTr = "Deterministik Çizim Kalite Kuralları (Offline QC Rules)",
                    purposeTr = "İnternet veya yapay zeka bağlantısı gerektirmeden 20+ mimari çizim ve dokümantasyon kuralını çevrimdışı denetler.",
                    howItWorksTr = "Pafta, görünüm, ölçek, kesit ve etiket kurallarını deterministik olarak çalıştırır.",
                    targetElementsTr = "Views, Sheets, Tags, Dimensions",
                    remediationTr = "Sorunlu çizim elemanlarını raporlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "room_sync_planner",
                    wave = 3,
                    domain = "spatial_architecture",
                    domainLabelTr = "Mekansal Mimari & Mahal Analizi",
                    standard = "COBie Space-to-Asset Lineage",
                    supportsRemediation = true,
                    titleTr = "Mahal – Ekipman (COBie Space) Senkronizasyon Planlayıcısı",
                    purposeTr = "Oda içindeki tefriş, kapı ve mekanik ekipmanların bulundukları mahallin ad/numara bilgisini taşımasını sağlar.",
                    howItWorksTr = "Elemanların konum noktalarını (LocationPoint / Room) mahallerle eşleştirir ve uyumsuzlukları bulur.",
                    targetElementsTr = "Rooms, Furniture, Doors, Mechanical Equipment",
                    remediationTr = "Elemanların oda referans parametrelerini senkronize eder."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "spatial_3d_readiness",
                    wave = 3,
                    domain = "spatial_architecture",
                    domainLabelTr = "Mekansal Mimari & Mahal Analizi",
                    standard = "3D Spatial Volume & Room Box QA",
                    supportsRemediation = true,
                    titleTr = "3B Hacimsel Mahal ve Kesit Kutusu Hazırlığı (3D Spatial Readiness)",
                    purposeTr = "3B mahal analizleri ve dijital ikiz dışa aktarımı için odaların 3B kapalı hacim (Volume) hesaplanabilirliğini denetler.",
                    howItWorksTr = "BoundingBoxXYZ ve Volume > 0 kriterlerine göre 3B hacmi bozuk mahalleri tespit eder.",
                    targetElementsTr = "Rooms, Spaces, 3D Views",
                    remediationTr = "Hacmi hesaplanamayan mahalleri listeler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "material_governance",
                    wave = 3,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "CSI MasterFormat / OmniClass Materials",
                    supportsRemediation = true,
                    titleTr = "Malzeme İsimlendirme ve CSI MasterFormat Yönetişimi",
                    purposeTr = "Revit malzemelerinin (Materials) 'Generic / Default' gibi belirsiz isimlerden arındırılıp standart kodlanmasını denetler.",
                    howItWorksTr = "OST_Materials koleksiyonunu tarar; görünüm/grafik varlığı eksik veya kural dışı malzemeleri bulur.",
                    targetElementsTr = "Materials (OST_Materials)",
                    remediationTr = "Naming Controller ile entegre çalışarak malzemeleri standartlaştırır."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "master_bim_coordinator",
                    wave = 3,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "Multi-Domain BIM Coordinator",
                    supportsRemediation = false,
                    titleTr = "10 Alanlı Ana BIM Koordinatörü (Master BIM Coordinator)",
                    purposeTr = "Mimari, dokümantasyon, metraj, şablon ve malzeme dahil 10 ana disiplini tek çatı altında sentezler.",
                    howItWorksTr = "10 alt denetim servisini paralel çağırıp birleşik koordinasyon matrisi oluşturur.",
                    targetElementsTr = "Tüm Model Kategorileri",
                    remediationTr = "Öncelikli düzeltme aksiyon listesi üretir."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "category_visibility_audit",
                    wave = 4,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "Discipline View Visibility Matrix",
                    supportsRemediation = true,
                    titleTr = "Disiplin Bazlı Kategori Görünürlük Denetçisi",
                    purposeTr = "Baskı görünümlerinde açık unutulmuş çalışma kategorilerini (ör. Scope Boxes, Reference Planes, Masses) yakalar.",
                    howItWorksTr = "Görünümlerin kategori görünürlük (GetCategoryHidden) durumlarını disiplin matrisiyle karşılaştırır.",
                    targetElementsTr = "Views, Categories",
                    remediationTr = "İstenmeyen yardımcı kategorileri görünümlerde gizler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "wall_elevation_planner",
                    wave = 4,
                    domain = "spatial_architecture",
                    domainLabelTr = "Mekansal Mimari & Mahal Analizi",
                    standard = "Interior Elevation Coverage QA",
                    supportsRemediation = true,
                    titleTr = "İç Mekan Duvar Görünüşü (Interior Elevation) Planlayıcısı",
                    purposeTr = "Islak hacim ve önemli mahallerde iç görünüş (Elevation) eksikliği olup olmadığını denetler.",
                    howItWorksTr = "Mahal sınırlarını ve mevcut ElevationMarker yönlerini karşılaştırır.",
                    targetElementsTr = "Rooms, Walls, ElevationMarkers",
                    remediationTr = "Eksik iç görünüş açıları için yerleşim önerisi üretir."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "penetration_clearance_audit",
                    wave = 4,
                    domain = "mep_coordination",
                    domainLabelTr = "MEP & Disiplinler Arası Koordinasyon",
                    standard = "ACI 318 / Eurocode 2 Opening Clearance",
                    supportsRemediation = true,
                    titleTr = "Duvar/Döşeme Rezervasyon Boşluk (Clearance) Denetçisi",
                    purposeTr = "MEP geçiş boşluklarının (Wall Openings) birbirine veya duvar kenarına/kolona tehlikeli yakınlıkta olup olmadığını denetler.",
                    howItWorksTr = "ACI 318 / Eurocode 2 kurallarına göre boşluklar arası minimum mesafe ve kenar paylarını ölçer.",
                    targetElementsTr = "Walls, Openings, MEP Elements",
                    remediationTr = "Birleştirilmesi gereken yakın boşlukları işaretler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "typography_audit",
                    wave = 4,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "CAD/BIM Typography & Case Standard",
                    supportsRemediation = true,
                    titleTr = "Tipografi, Font ve Büyük/Küçük Harf Standart Denetçisi",
                    purposeTr = "Projede standart dışı yazı tiplerini (Font) ve küçük harfle yazılmış başlık/etiketleri tespit eder.",
                    howItWorksTr = "TextNoteType, DimensionType ve View başlıklarını tarayarak BEP tipografi kurallarını kontrol eder.",
                    targetElementsTr = "TextNotes, TextNoteTypes, Views, Sheets",
                    remediationTr = "Yazıları BÜYÜK HARFE (UPPERCASE) ve standart fonta dönüştürür."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "dimension_chain_audit",
                    wave = 4,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "ISO 129-1 Dimension Integrity",
                    supportsRemediation = true,
                    titleTr = "Ölçü Zinciri Bütünlük ve Yuvarlama Denetçisi",
                    purposeTr = "Kopuk ölçü zincirlerini, üst üste binen ölçü çizgilerini ve sahte metin (ValueOverride) girilmiş ölçüleri yakalar.",
                    howItWorksTr = "ISO 129-1 kapsamında Dimension segmentlerini ve referans geometrilerini denetler.",
                    targetElementsTr = "Dimensions (OST_Dimensions)",
                    remediationTr = "Hatalı ölçü zincirlerini görünümde seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "link_coordination_audit",
                    wave = 5,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "ISO 19650 Federated Link Pinning",
                    supportsRemediation = true,
                    titleTr = "Linkli Model (Revit Link) Sabitleme ve Koordinasyon Denetçisi",
                    purposeTr = "Linkli modellerin Pinned (sabitlenmiş) olup olmadığını, paylaşımlı koordinat uyumunu ve kopuk linkleri denetler.",
                    howItWorksTr = "RevitLinkInstance ve RevitLinkType elemanlarının Pin, durum ve transform matrislerini inceler.",
                    targetElementsTr = "RevitLinkInstance, RevitLinkType",
                    remediationTr = "Sabitlenmemiş (Unpinned) linkleri otomatik sabitler (Pin)."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "workset_governance_audit",
                    wave = 5,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "BEP Worksharing Segregation",
                    supportsRemediation = true,
                    titleTr = "Workset (Çalışma Seti) Ayrımı ve Sahiplik Denetçisi",
                    purposeTr = "Elemanların yanlış Workset'te (ör. Shared Levels and Grids üzerinde duvar olması) modellenmesini engeller.",
                    howItWorksTr = "Worksharing aktif modellerde kategori-workset eşleşmelerini BEP kurallarına göre denetler.",
                    targetElementsTr = "Worksets, Model Elements",
                    remediationTr = "Yanlış workset'teki elemanları raporlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "datum_alignment_audit",
                    wave = 5,
                    domain = "structural_site",
                    domainLabelTr = "Taşıyıcı Sistem & Saha",
                    standard = "Grid & Level Datum Pinning",
                    supportsRemediation = true,
                    titleTr = "Aks (Grid) ve Kot (Level) Sabitleme & Hizalama Denetçisi",
                    purposeTr = "Aksların ve kat kotlarının Pinned (sabit) olduğunu ve açılı/küsüratlı kayma içermediğini doğrular.",
                    howItWorksTr = "OST_Grids ve OST_Levels elemanlarında Pinned özelliği, eksen açısı ve kot yuvarlamasını kontrol eder.",
                    targetElementsTr = "Grids (OST_Grids), Levels (OST_Levels)",
                    remediationTr = "Sabitlenmemiş aks ve kotları otomatik Pin'ler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "family_performance_audit",
                    wave = 5,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "Revit Model Performance & In-Place QA",
                    supportsRemediation = true,
                    titleTr = "Family Performans ve In-Place (Yerinde Model) Denetçisi",
                    purposeTr = "Modeli ağırlaştıran In-Place family'leri, aşırı detaylı 3B geometrileri ve kullanılmayan tipleri tespit eder.",
                    howItWorksTr = "FamilyInstance ve Family nesnelerinde IsInPlace durumunu ve örnek (instance) sayılarını analiz eder.",
                    targetElementsTr = "Families, FamilyInstances, FamilySymbols",
                    remediationTr = "Performans düşüren family'leri listeler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "transmittal_readiness_audit",
                    wave = 5,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "ISO 19650 Deliverable Issue Gate",
                    supportsRemediation = true,
                    titleTr = "ISO 19650 Teslimat (Transmittal) ve Yayın Hazırlık Kapısı",
                    purposeTr = "Model dışarıya teslim edilmeden önce pafta revizyonları, başlık blokları ve açık uyarıların teslimata uygunluğunu onaylar.",
                    howItWorksTr = "Pafta numaraları, revizyon tarihleri, onaylayan bilgisi ve yayın bayraklarını kontrol eder.",
                    targetElementsTr = "ViewSheets, Revisions, ProjectInfo",
                    remediationTr = "Teslimat öncesi eksik pafta метаverilerini işaretler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "schedule_governance_audit",
                    wave = 6,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "BIM Schedule Placement & Filter QA",
                    supportsRemediation = true,
                    titleTr = "Metraj Tablosu (Schedule) ve Filtre Yönetişim Denetçisi",
                    purposeTr = "Paftaya yerleştirilmemiş, başlığı standart dışı veya filtresi bozuk metraj tablolarını (ViewSchedule) bulur.",
                    howItWorksTr = "ViewSchedule ve ScheduleSheetInstance elemanlarını karşılaştırır.",
                    targetElementsTr = "ViewSchedules, ScheduleSheetInstances",
                    remediationTr = "Sahipsiz/hatalı metraj tablolarını raporlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "door_window_opening_audit",
                    wave = 6,
                    domain = "spatial_architecture",
                    domainLabelTr = "Mekansal Mimari & Mahal Analizi",
                    standard = "IBC / EN 16034 Door & Fire Rating QA",
                    supportsRemediation = true,
                    titleTr = "Kapı & Pencere Yangın Dayanımı ve Açılış Yönü Denetçisi",
                    purposeTr = "Yangın duvarlarındaki kapıların yangın dayanım (Fire Rating) uyumunu, eşik/lento kotlarını ve Mark tekrarlarını denetler.",
                    howItWorksTr = "OST_Doors ve OST_Windows elemanlarını ev sahibi (Host) duvarın yangın sınıfıyla karşılaştırır.",
                    targetElementsTr = "Doors (OST_Doors), Windows (OST_Windows)",
                    remediationTr = "Eksik kapı/pencere yangın ve Mark parametrelerini tamamlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "stair_railing_compliance_audit",
                    wave = 6,
                    domain = "sustainability_life_safety",
                    domainLabelTr = "Can Güvenliği, Yangın & Erişilebilirlik",
                    standard = "IBC 1011 / Blondel Stair Formula",
                    supportsRemediation = true,
                    titleTr = "Merdiven (Blondel Formülü) ve Korkuluk Yönetmelik Denetçisi",
                    purposeTr = "Merdiven rıht/basamak oranlarını (2R + B = 60–65 cm) ve korkuluk yüksekliklerini yönetmeliğe göre denetler.",
                    howItWorksTr = "OST_Stairs ve OST_StairsRailing elemanlarının ActualRiserHeight ve ActualTreadDepth değerlerini ölçer.",
                    targetElementsTr = "Stairs, Railings",
                    remediationTr = "Yönetmelik dışı merdivenleri seçer ve raporlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "curtain_wall_grid_audit",
                    wave = 6,
                    domain = "spatial_architecture",
                    domainLabelTr = "Mekansal Mimari & Mahal Analizi",
                    standard = "CWCT Facade Panel & Mullion Sliver QA",
                    supportsRemediation = true,
                    titleTr = "Giydirme Cephe (Curtain Wall) Grid ve Dar Panel Denetçisi",
                    purposeTr = "Üretilemeyecek kadar dar (sliver) cephe panellerini ve kopuk kayıt (Mullion) birleşimlerini yakalar.",
                    howItWorksTr = "CurtainGrid, CurtainPanel ve Mullion boyutlarını CWCT cephe standartlarına göre tarar.",
                    targetElementsTr = "Curtain Panels, Curtain Wall Mullions, Walls",
                    remediationTr = "Sorunlu cephe panellerini görünümde seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "phase_demolition_audit",
                    wave = 6,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "Renovation Phase Chronology QA",
                    supportsRemediation = true,
                    titleTr = "Faz (Phase) ve Yıkım/Yeni Yapım Kronoloji Denetçisi",
                    purposeTr = "Yıkım fazı (Phase Demolished) oluşturulma fazından (Phase Created) önce olan mantıksal faz hatalarını yakalar.",
                    howItWorksTr = "Model elemanlarının CreatedPhaseId ve DemolishedPhaseId sıralamasını kontrol eder.",
                    targetElementsTr = "Phases, Model Elements",
                    remediationTr = "Faz kronolojisi bozuk elemanları listeler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "floor_ceiling_plenum_audit",
                    wave = 7,
                    domain = "mep_coordination",
                    domainLabelTr = "MEP & Disiplinler Arası Koordinasyon",
                    standard = "IBC Clear Headroom & MEP Plenum Depth",
                    supportsRemediation = true,
                    titleTr = "Döşeme – Asma Tavan Net Yükseklik ve Plenum Denetçisi",
                    purposeTr = "Mahallerde net kat yüksekliğini ve asma tavan üstü MEP plenum boşluğunun yeterliliğini denetler.",
                    howItWorksTr = "OST_Floors ve OST_Ceilings kotlarını karşılaştırarak net yüksekliği ve tavan arası mesafeyi hesaplar.",
                    targetElementsTr = "Floors, Ceilings, Rooms",
                    remediationTr = "Yetersiz plenum veya alçak tavanlı bölgeleri işaretler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "structural_framing_column_audit",
                    wave = 7,
                    domain = "structural_site",
                    domainLabelTr = "Taşıyıcı Sistem & Saha",
                    standard = "AISC / Eurocode 3 Plumbness & Span-Depth",
                    supportsRemediation = true,
                    titleTr = "Taşıyıcı Kolon Şakül (Plumbness) ve Kiriş Açıklık/Derinlik Denetçisi",
                    purposeTr = "Eğik/kaçık kolonları ve açıklığına göre kesit derinliği yetersiz kirişleri (Span-to-Depth) tespit eder.",
                    howItWorksTr = "OST_StructuralColumns ve OST_StructuralFraming uç koordinatlarını ve kesit boyutlarını analiz eder.",
                    targetElementsTr = "Structural Columns, Structural Framing",
                    remediationTr = "Tolerans dışı taşıyıcı elemanları seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "site_coordinate_survey_audit",
                    wave = 7,
                    domain = "structural_site",
                    domainLabelTr = "Taşıyıcı Sistem & Saha",
                    standard = "ISO 19650 Georeferencing & 20-Mile Limit",
                    supportsRemediation = true,
                    titleTr = "Arazi Koordinat (Survey/Project Base Point) ve 20 Mil Sınır Denetçisi",
                    purposeTr = "Revit'in 20 mil (32 km) grafik bozulma sınırını aşan uzak geometrileri ve sabitlenmemiş Base Point'leri yakalar.",
                    howItWorksTr = "BasePoint (Project & Survey) koordinatlarını ve orijine uzaklığı denetler.",
                    targetElementsTr = "Project Base Point, Survey Point, Site",
                    remediationTr = "Sabitlenmemiş Base Point elemanlarını Pin'ler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "view_crop_scale_audit",
                    wave = 7,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "ISO 5455 Architectural Scale & Crop QA",
                    supportsRemediation = true,
                    titleTr = "Görünüm Kırpma Kutusu (Crop Box) ve Standart Ölçek Denetçisi",
                    purposeTr = "Paftadaki görünümlerde CropBox'ın aktif olup olmadığını ve ölçeğin ISO standartlarına (1:50, 1:100 vb.) uygunluğunu denetler.",
                    howItWorksTr = "View.CropBoxActive, CropBoxVisible ve Scale özelliklerini kontrol eder.",
                    targetElementsTr = "Views (ViewPlan, ViewSection, ViewElevation)",
                    remediationTr = "CropBox'ı aktif eder ve kırpma çerçevesi görünürlüğünü düzenler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "warning_clustering_root_cause",
                    wave = 7,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "Graph-Based Warning Root-Cause Analysis",
                    supportsRemediation = true,
                    titleTr = "Uyarı Kümeleme ve Kök Neden (Root-Cause) Analiz Motoru",
                    purposeTr = "Yüzlerce Revit uyarısını (Warnings) tek tek okumak yerine en çok uyarıya sebep olan 'kök elemanları' bulur.",
                    howItWorksTr = "doc.GetWarnings() grafiğini oluşturup en yüksek bağlantılı (hub) elemanları sıralar.",
                    targetElementsTr = "FailureMessages (Revit Warnings)",
                    remediationTr = "Düzeltildiğinde en çok uyarıyı çözecek kök elemanları seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "cad_import_dwg_hygiene_audit",
                    wave = 8,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "BEP No-Exploded-DWG Hygiene Standard",
                    supportsRemediation = true,
                    titleTr = "DWG / CAD Import Hijyen ve Patlatılmış Blok Denetçisi",
                    purposeTr = "Modeli şişiren 'Import CAD' (Link yerine gömülmüş DWG) dosyalarını ve patlatılmış (Exploded) CAD çizgilerini yakalar.",
                    howItWorksTr = "ImportInstance nesnelerinde IsLinked özelliğini kontrol eder.",
                    targetElementsTr = "ImportInstances (CAD / DWG)",
                    remediationTr = "Sorunlu CAD importlarını seçer ve temizlik için işaretler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "scope_box_section_box_audit",
                    wave = 8,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "Multi-Zone Scope Box & 3D Section Box QA",
                    supportsRemediation = true,
                    titleTr = "Scope Box ve 3B Section Box Tutarlılık Denetçisi",
                    purposeTr = "Bölgesel kat planlarında Scope Box atamasını ve 3B koordinasyon görünümlerinde Section Box aktifliğini denetler.",
                    howItWorksTr = "OST_VolumeOfInterest (Scope Box) ve View3D.IsSectionBoxActive durumlarını tarar.",
                    targetElementsTr = "Scope Boxes, View3D, ViewPlan",
                    remediationTr = "Standart Scope Box ve Section Box ayarlarını uygular."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "design_option_governance_audit",
                    wave = 8,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "CD-Gate Design Option Acceptance",
                    supportsRemediation = true,
                    titleTr = "Tasarım Seçenekleri (Design Options) Teslimat Denetçisi",
                    purposeTr = "Uygulama projesi aşamasında kabul edilmemiş ve unutulmuş ikincil Design Option setlerini tespit eder.",
                    howItWorksTr = "OST_DesignOptions ve DesignOptionSet elemanlarını tarayarak Primary olmayan seçenekleri listeler.",
                    targetElementsTr = "DesignOptions (OST_DesignOptions)",
                    remediationTr = "Arşivlenmesi veya birleştirilmesi gereken Design Option'ları raporlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "fire_egress_travel_audit",
                    wave = 8,
                    domain = "sustainability_life_safety",
                    domainLabelTr = "Can Güvenliği, Yangın & Erişilebilirlik",
                    standard = "IBC 1004 / NFPA 101 Egress & Occupant Load",
                    supportsRemediation = true,
                    titleTr = "Yangın Kaçış Mesafesi, Kullanıcı Yükü ve Çıkış Kapasitesi Denetçisi",
                    purposeTr = "IBC / Binaların Yangından Korunması Hakkında Yönetmelik kapsamında mahallerin kullanıcı yükünü ve kaçış güvenliğini denetler.",
                    howItWorksTr = "Mahal alanlarını fonksiyon katsayılarıyla böler ve çıkış kapısı genişlikleriyle karşılaştırır.",
                    targetElementsTr = "Rooms, Doors (Exit Doors)",
                    remediationTr = "Kaçış kapasitesi yetersiz mahalleri işaretler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "acoustic_thermal_envelope_audit",
                    wave = 8,
                    domain = "sustainability_life_safety",
                    domainLabelTr = "Can Güvenliği, Yangın & Erişilebilirlik",
                    standard = "ISO 717-1 STC & ASHRAE 90.1 U-Value",
                    supportsRemediation = true,
                    titleTr = "Akustik (STC) ve Isıl Kabuk (U-Değeri) Performans Denetçisi",
                    purposeTr = "Dış cephe ve komşu duvarların ısı geçirgenlik (U-value) ile ses yalıtım (STC) değerlerini kontrol eder.",
                    howItWorksTr = "Duvar ve döşeme tiplerinin ThermalMass, HeatTransferCoefficient ve STC parametrelerini inceler.",
                    targetElementsTr = "WallTypes, FloorTypes, RoofTypes",
                    remediationTr = "Isıl/akustik değeri eksik yapı bileşenlerini listeler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "mep_system_connectivity_audit",
                    wave = 9,
                    domain = "mep_coordination",
                    domainLabelTr = "MEP & Disiplinler Arası Koordinasyon",
                    standard = "SMACNA / ASHRAE MEP Connector Topology",
                    supportsRemediation = true,
                    titleTr = "MEP Sistem Bağlantı ve Açık Uç (Open Connector) Denetçisi",
                    purposeTr = "Hava kanalı, boru ve kablo tavası sistemlerinde ucu açık kalmış (bağlanmamış) konnektörleri ve tanımsız sistemleri bulur.",
                    howItWorksTr = "MEP ConnectorManager üzerinden IsConnected durumunu tarar.",
                    targetElementsTr = "Ducts, Pipes, CableTrays, Conduits, Fittings",
                    remediationTr = "Ucu açık MEP elemanlarını 3B görünümde seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "view_filter_graphic_override_audit",
                    wave = 9,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "BEP View Filter & Ad-Hoc Override Ban",
                    supportsRemediation = true,
                    titleTr = "Görünüm Filtresi ve Manuel Grafik Ezme (Override) Denetçisi",
                    purposeTr = "Görünümlerde View Filter yerine sağ-tık 'Override Graphics in View > By Element' ile yapılmış kuralsız renklendirmeleri yakalar.",
                    howItWorksTr = "Görünüm filtrelerini ve eleman bazlı grafik override ayarlarını denetler.",
                    targetElementsTr = "Views, ParameterFilterElements",
                    remediationTr = "Manuel grafik ezmeleri sıfırlayarak şablon standardına döndürür."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "group_assembly_hygiene_audit",
                    wave = 9,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "Model Group & Detail Group Performance QA",
                    supportsRemediation = true,
                    titleTr = "Model Grubu (Model Group) ve Assembly Hijyen Denetçisi",
                    purposeTr = "İç içe geçmiş (nested) grupları, tek örneği olan gereksiz grupları ve Excluded eleman içeren bozuk grupları bulur.",
                    howItWorksTr = "OST_IOSModelGroups ve GroupType nesnelerini analiz eder.",
                    targetElementsTr = "Groups (Model Groups & Detail Groups), Assemblies",
                    remediationTr = "Ungroup edilmesi önerilen sorunlu grupları seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "keynote_specification_audit",
                    wave = 9,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "CSI MasterFormat / Uniclass 2015 Keynotes",
                    supportsRemediation = true,
                    titleTr = "Keynote ve Teknik Şartname Kod Bütünlüğü Denetçisi",
                    purposeTr = "Elemanlara atanan Keynote kodlarının şartname tablosuyla (KeynoteTable) uyumunu ve boş keynote etiketlerini denetler.",
                    howItWorksTr = "KeynoteTable girdileriyle model elemanlarının Keynote parametrelerini karşılaştırır.",
                    targetElementsTr = "KeynoteTags, Model Element Types",
                    remediationTr = "Kırık/eksik Keynote referanslarını listeler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "ifc_cobie_export_readiness",
                    wave = 9,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "buildingSMART IFC4 RV & COBie 2.4",
                    supportsRemediation = true,
                    titleTr = "buildingSMART IFC4 & COBie 2.4 Dışa Aktarım Hazırlık Denetçisi",
                    purposeTr = "Model IFC veya COBie formatında dışa aktarılmadan önce IfcExportAs, Uniclass ve COBie.Component alanlarını doğrular.",
                    howItWorksTr = "Mimari ve MEP ekipmanlarda IFC sınıflandırma ve COBie zorunlu alanlarının doluluğunu ölçer.",
                    targetElementsTr = "ProjectInfo, Levels, Rooms, Doors, MEP Equipment",
                    remediationTr = "Eksik varsayılan IFC/COBie eşleştirmelerini tamamlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "subregion_toposolid_grading_audit",
                    wave = 10,
                    domain = "structural_site",
                    domainLabelTr = "Taşıyıcı Sistem & Saha",
                    standard = "Revit 2024+ Toposolid & Cut/Fill Grading",
                    supportsRemediation = true,
                    titleTr = "Revit 2024+ Toposolid ve Kazı/Dolgu (Grading) Arazi Denetçisi",
                    purposeTr = "Toposolid arazi modellerinde kazı/dolgu (Cut/Fill) net hacim dengesini ve alt bölge (Sub-division) çakışmalarını denetler.",
                    howItWorksTr = "OST_Toposolid ve OST_Topography elemanlarının faz ve hacim verilerini inceler.",
                    targetElementsTr = "Toposolids, Topography",
                    remediationTr = "Arazi kot ve hacim sapmalarını raporlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "revision_cloud_issuance_audit",
                    wave = 10,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "ISO 19650 Revision Cloud & Delta QA",
                    supportsRemediation = true,
                    titleTr = "Revizyon Bulutu (Revision Cloud) ve Yayın Durumu Denetçisi",
                    purposeTr = "Paftada olmayan görünümlerde unutulmuş revizyon bulutlarını veya açıklaması boş revizyonları yakalar.",
                    howItWorksTr = "OST_RevisionClouds ve OST_Revisions elemanlarını pafta yerleşimleriyle çapraz kontrol eder.",
                    targetElementsTr = "RevisionClouds, Revisions, ViewSheets",
                    remediationTr = "Sahipsiz revizyon bulutlarını seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "clash_avoidance_spatial_index",
                    wave = 10,
                    domain = "mep_coordination",
                    domainLabelTr = "MEP & Disiplinler Arası Koordinasyon",
                    standard = "3D AABB Voxel Grid Multi-Discipline Clash",
                    supportsRemediation = true,
                    titleTr = "3B Voxel Grid Disiplinlerarası Çakışma (Clash) Tarayıcısı",
                    purposeTr = "Navisworks'e gitmeden Revit içinde taşıyıcı kiriş/kolon ile mekanik kanal/borular arasındaki sert çakışmaları hızlıca bulur.",
                    howItWorksTr = "3B AABB (Axis-Aligned Bounding Box) uzaysal indeksleme ile disiplinlerarası kesişimleri hesaplar.",
                    targetElementsTr = "Structural Framing/Columns vs. Ducts/Pipes/CableTrays",
                    remediationTr = "Çakışan eleman çiftlerini seçer ve Wall Penetration aracına yönlendirir."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "shared_parameter_guid_governance",
                    wave = 10,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "Shared Parameter GUID & Binding Governance",
                    supportsRemediation = true,
                    titleTr = "Paylaşımlı Parametre (Shared Parameter) GUID ve Çift İsim Denetçisi",
                    purposeTr = "Aynı isimde ama farklı GUID'e sahip kopya paylaşımlı parametrelerin metraj tablolarını bozmasını engeller.",
                    howItWorksTr = "ParameterBindings ve SharedParameterElement GUID listesini tarayarak çakışmaları bulur.",
                    targetElementsTr = "SharedParameterElements, ParameterBindings",
                    remediationTr = "Çift tanımlanmış (duplicate) parametreleri raporlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "energy_daylight_glazing_audit",
                    wave = 10,
                    domain = "sustainability_life_safety",
                    domainLabelTr = "Can Güvenliği, Yangın & Erişilebilirlik",
                    standard = "ASHRAE 90.1 WWR & EN 17037 Daylighting",
                    supportsRemediation = true,
                    titleTr = "Enerji, Günışığı ve Pencere/Duvar Oranı (WWR) Denetçisi",
                    purposeTr = "ASHRAE 90.1 ve EN 17037 kapsamında cephe saydamlık oranını (WWR) ve mahallerin günışığı cam alanı oranını hesaplar.",
                    howItWorksTr = "Dış duvar alanlarıyla pencere/giydirme cephe cam alanlarını oranlar.",
                    targetElementsTr = "Walls, Windows, Curtain Panels, Rooms",
                    remediationTr = "Aşırı cam oranı veya yetersiz günışığı alan mahalleri işaretler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "accessibility_ada_clearance_audit",
                    wave = 11,
                    domain = "sustainability_life_safety",
                    domainLabelTr = "Can Güvenliği, Yangın & Erişilebilirlik",
                    standard = "ADA / ISO 21542 / TS 9111 Universal Design",
                    supportsRemediation = true,
                    titleTr = "Engelsiz Tasarım (ADA / TS 9111) Dönüş Çapı ve Kapı Geçiş Denetçisi",
                    purposeTr = "Tekerlekli sandalye 150 cm dönüş çemberi, koridor genişliği ve minimum 90 cm net kapı geçiş açıklığını denetler.",
                    howItWorksTr = "Mahal boyutlarını ve kapı genişliklerini TS 9111 / ADA erişilebilirlik sınırlarıyla karşılaştırır.",
                    targetElementsTr = "Rooms, Doors, Corridors, Restrooms",
                    remediationTr = "Erişilebilirlik ölçüsü yetersiz kapı ve mahalleri seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "embodied_carbon_lca_calculator",
                    wave = 11,
                    domain = "sustainability_life_safety",
                    domainLabelTr = "Can Güvenliği, Yangın & Erişilebilirlik",
                    standard = "EN 15978 / RICS WLCA A1-A3 GWP",
                    supportsRemediation = true,
                    titleTr = "Gömülü Karbon (Embodied Carbon A1–A3 LCA) Hesaplayıcısı",
                    purposeTr = "EN 15978 kapsamında beton, çelik, duvar ve döşeme hacimlerinden projenin toplam kgCO2e karbon ayak izini hesaplar.",
                    howItWorksTr = "Eleman hacimlerini malzeme yoğunluğu ve karbon emisyon faktörleriyle (EC3/ICE) çarpar.",
                    targetElementsTr = "Walls, Floors, Structural Columns, Structural Framing",
                    remediationTr = "En yüksek karbon salımlı yapı elemanlarını raporlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "parking_vehicular_circulation_audit",
                    wave = 11,
                    domain = "structural_site",
                    domainLabelTr = "Taşıyıcı Sistem & Saha",
                    standard = "off-street Parking Stall, Aisle & Ramp Slope",
                    supportsRemediation = true,
                    titleTr = "Otopark Park Yeri Boyutu ve Rampa Eğimi Denetçisi",
                    purposeTr = "Otopark ceplerinin yönetmelik boyutlarını (250x500 cm), engelli park oranını ve rampa eğimlerini (%15 sınırı) denetler.",
                    howItWorksTr = "OST_Parking elemanlarını ve eğimli döşeme/rampaları tarar.",
                    targetElementsTr = "Parking (OST_Parking), Ramps, Floors",
                    remediationTr = "Standart dışı otopark ceplerini ve dik rampaları seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "roof_drainage_parapet_audit",
                    wave = 11,
                    domain = "spatial_architecture",
                    domainLabelTr = "Mekansal Mimari & Mahal Analizi",
                    standard = "IBC 1502 / IPC 1106 Roof Drainage & Scupper",
                    supportsRemediation = true,
                    titleTr = "Çatı Eğimi, Yağmur Suyu Süzgeci ve Parapet Yüksekliği Denetçisi",
                    purposeTr = "Teras ve eğimli çatılarda minimum drenaj eğimini, süzgeç sayısını ve parapet korkuluk güvenliğini denetler.",
                    howItWorksTr = "OST_Roofs elemanlarının eğim ve alan verilerini inceler.",
                    targetElementsTr = "Roofs (OST_Roofs), Plumbing Fixtures (Roof Drains)",
                    remediationTr = "Yetersiz eğimli veya süzgeçsiz çatı yüzeylerini işaretler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "beps_iso19650_cde_naming_audit",
                    wave = 11,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "ISO 19650-2 Container Naming & Suitability",
                    supportsRemediation = true,
                    titleTr = "ISO 19650-2 CDE Bilgi Konteyneri ve Dosya/Görünüm Kodlama Denetçisi",
                    purposeTr = "Proje-Kurum-Hacim-Kat-Tip-Disiplin-Numara (ISO 19650-2) 7 alanlı isimlendirme standardını denetler.",
                    howItWorksTr = "Pafta ve görünüm isimlerini tire (-) ile ayrılmış ISO 19650 şemasına göre doğrular.",
                    targetElementsTr = "ViewSheets, Views, Document Title",
                    remediationTr = "Eksik ISO 19650 öneklerini tamamlamak için öneri üretir."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "titleblock_sheet_margin_audit",
                    wave = 12,
                    domain = "sheets_documentation",
                    domainLabelTr = "Pafta, Görünüş & Dokümantasyon",
                    standard = "ISO 216 / ISO 5457 TitleBlock & Margin Zone",
                    supportsRemediation = true,
                    titleTr = "Antet (Titleblock) ve Pafta Kenar Boşluğu (Margin) Taşma Denetçisi",
                    purposeTr = "Paftaya yerleştirilen görünüm veya tabloların antet bloğu (Titleblock) üstüne taşmasını tespit eder.",
                    howItWorksTr = "Pafta sınırları ile Viewport Outline kutularının kesişimini hesaplar.",
                    targetElementsTr = "ViewSheets, TitleBlocks, Viewports",
                    remediationTr = "Antet dışına taşan viewport'ları seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "elevator_shaft_core_coordination_audit",
                    wave = 12,
                    domain = "structural_site",
                    domainLabelTr = "Taşıyıcı Sistem & Saha",
                    standard = "EN 81-20 / ASME A17.1 Hoistway Plumbness",
                    supportsRemediation = true,
                    titleTr = "Asansör Kuyusu Şakül, Kuyu Dibi (Pit) ve Makine Dairesi Denetçisi",
                    purposeTr = "EN 81-20 standardına göre asansör kuyusu açıklıklarının katlar boyunca düşey hizasını ve kuyu dibi derinliğini denetler.",
                    howItWorksTr = "Shaft Openings ve asansör ekipmanlarını kat kotları boyunca karşılaştırır.",
                    targetElementsTr = "Shaft Openings, Specialty Equipment (Elevators)",
                    remediationTr = "Kaçık şaft boşluklarını görünümde seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "wet_area_plumbing_slope_audit",
                    wave = 12,
                    domain = "mep_coordination",
                    domainLabelTr = "MEP & Disiplinler Arası Koordinasyon",
                    standard = "IPC / EN 12056 Sanitary Slope & Wet-Area QA",
                    supportsRemediation = true,
                    titleTr = "Islak Hacim Pis Su Boru Eğimi ve Süzgeç Denetçisi",
                    purposeTr = "Atık su borularının minimum akış eğimini (%1–%2) ve ıslak hacim su yalıtım/süzgeç gereksinimlerini denetler.",
                    howItWorksTr = "OST_PipeCurves elemanlarının Slope parametresini ve ıslak hacim odalarını tarar.",
                    targetElementsTr = "Pipes (OST_PipeCurves), Plumbing Fixtures, Rooms",
                    remediationTr = "Ters veya yetersiz eğimli boruları seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "electrical_panel_circuit_load_audit",
                    wave = 12,
                    domain = "mep_coordination",
                    domainLabelTr = "MEP & Disiplinler Arası Koordinasyon",
                    standard = "NEC / IEC 60364 Panel Balance & Voltage Drop",
                    supportsRemediation = true,
                    titleTr = "Elektrik Panosu Faz Dengesi ve Gerilim Düşümü Denetçisi",
                    purposeTr = "Elektrik panolarında aşırı yüklenmeyi, faz dengesizliğini ve uzun devrelerde gerilim düşümünü (%3 sınırı) denetler.",
                    howItWorksTr = "OST_ElectricalEquipment ve OST_ElectricalCircuit verilerini IEC 60364 / NEC kriterleriyle analiz eder.",
                    targetElementsTr = "Electrical Equipment (Panels), Electrical Circuits",
                    remediationTr = "Dengesiz veya aşırı yüklü panoları işaretler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "enterprise_55_engine_registry",
                    wave = 12,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "Veltavex 60-Engine Enterprise Orchestrator",
                    supportsRemediation = false,
                    titleTr = "Dalga 1–12 (60 Motor) Kurumsal Portföy Toplayıcısı",
                    purposeTr = "İlk 12 dalgadaki 60 motorun çalışma durumunu ve disiplin ortalamalarını birleştirir.",
                    howItWorksTr = "Alt motorların sağlık skorlarını ağırlıklı olarak toplar.",
                    targetElementsTr = "Dalga 1–12 Denetim Motorları",
                    remediationTr = "Portföy düzeyinde özet rapor üretir."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "rebar_concrete_cover_congestion_audit",
                    wave = 13,
                    domain = "structural_site",
                    domainLabelTr = "Taşıyıcı Sistem & Saha",
                    standard = "ACI 318 / Eurocode 2 / TS 500 Rebar Cover & Congestion",
                    supportsRemediation = true,
                    titleTr = "Betonarme Paspayı (Cover) ve Donatı Sıkışıklığı Denetçisi (TS 500 / EC2)",
                    purposeTr = "Kolon, kiriş ve temellerde yetersiz beton paspayını ve beton dökümünü engelleyen aşırı donatı yoğunluğunu (kg/m³) yakalar.",
                    howItWorksTr = "Taşıyıcı elemanların Rebar Cover parametrelerini ve donatı yoğunluğunu TS 500 / ACI 318 sınırlarıyla karşılaştırır.",
                    targetElementsTr = "Structural Columns, Structural Framing, Structural Foundations",
                    remediationTr = "Paspayı yetersiz elemanlar için standart paspayı düzeltme listesi üretir."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "fire_damper_smoke_compartment_audit",
                    wave = 13,
                    domain = "mep_coordination",
                    domainLabelTr = "MEP & Disiplinler Arası Koordinasyon",
                    standard = "NFPA 80 / NFPA 90A / EN 1366-2 Fire & Smoke Dampers",
                    supportsRemediation = true,
                    titleTr = "Yangın & Duman Damperi ve Yangın Bölmesi Geçiş Denetçisi",
                    purposeTr = "Yangın duvarını delen hava kanallarında uygun yangın dayanımlı damper olup olmadığını ve bakım kapağı mesafesini denetler.",
                    howItWorksTr = "OST_DuctAccessory (Fire/Smoke Damper) elemanlarının yangın süresi (60/90/120 dk) ve erişim boşluğunu kontrol eder.",
                    targetElementsTr = "Duct Accessories (Fire & Smoke Dampers), Walls",
                    remediationTr = "Eksik veya düşük dayanımlı yangın damperlerini işaretler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "room_acoustics_rt60_sabine_audit",
                    wave = 13,
                    domain = "sustainability_performance",
                    domainLabelTr = "Sürdürülebilirlik & Enerji Performansı",
                    standard = "ISO 3382 / ANSI S12.60 Sabine RT60 Reverberation",
                    supportsRemediation = true,
                    titleTr = "Oda Akustiği Çınlama Süresi (Sabine RT60) Hesaplayıcısı",
                    purposeTr = "Toplantı odası, sınıf, ofis ve konferans salonlarında yüzey kaplamalarına göre çınlama süresini (RT60 saniye) hesaplar.",
                    howItWorksTr = "Sabine formülü (RT60 = 0.161 * V / A) ile oda hacmi ve döşeme/tavan/duvar yutuculuk katsayılarını kullanır.",
                    targetElementsTr = "Rooms (OST_Rooms)",
                    remediationTr = "Çınlama süresi yüksek odalar için akustik tavan/panel önerisi sunar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "boq_cost_code_reconciliation_audit",
                    wave = 13,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "5D BIM / Uniformat II / RICS NRM Cost Reconciliation",
                    supportsRemediation = true,
                    titleTr = "5D BIM Keşif/Metraj (BOQ) ve Maliyet Kodu Uzlaştırma Denetçisi",
                    purposeTr = "Yapı elemanlarının Assembly Code / Maliyet Kodu ve birim fiyat (Cost) eksiklerini bularak 5D yaklaşık maliyeti hesaplar.",
                    howItWorksTr = "Duvar, döşeme, kapı ve pencereleri tarar; net metraj ile birim maliyeti çarpıp kodsuz kalemleri raporlar.",
                    targetElementsTr = "Walls, Floors, Doors, Windows",
                    remediationTr = "Eksik Assembly Code / Uniformat maliyet kodlarını otomatik tamamlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "bep_compliance_scorecard_generator",
                    wave = 13,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "ISO 19650-2 BIM Execution Plan (BEP) Milestone Gates",
                    supportsRemediation = false,
                    titleTr = "ISO 19650-2 BIM Uygulama Planı (BEP) Teslimat Karnesi Üreticisi",
                    purposeTr = "Modelin Şematik Tasarım (SD), Uygulama Projesi (CD) veya İhale/Teslim aşamasına geçiş yeterliliğini puanlar.",
                    howItWorksTr = "Koordinat, isimlendirme, model sağlığı ve parametre doluluk metriklerini BEP eşik değerleriyle kıyaslar.",
                    targetElementsTr = "ProjectInfo, Views, Sheets, Warnings, Links",
                    remediationTr = "BEP kapısını geçmek için gereken öncelikli düzeltmeleri listeler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "medical_gas_piping_zone_valve_audit",
                    wave = 14,
                    domain = "mep_coordination",
                    domainLabelTr = "MEP & Disiplinler Arası Koordinasyon",
                    standard = "NFPA 99 / HTM 02-01 Healthcare Medical Gas & Zone Valves",
                    supportsRemediation = true,
                    titleTr = "Medikal Gaz Tesisatı ve Bölge Vana Kutusu (NFPA 99) Denetçisi",
                    purposeTr = "Hastane ve sağlık yapılarında oksijen, vakum ve medikal hava hatlarının basınç, çap ve bölge vana erişimini denetler.",
                    howItWorksTr = "Medikal gaz boru devrelerini ve vana aksesuarlarını NFPA 99 / HTM 02-01 kriterlerine göre inceler.",
                    targetElementsTr = "Pipes, Pipe Accessories (Zone Valve Boxes)",
                    remediationTr = "Basınç düşümü veya vana eksikliği olan medikal hatları seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "cleanroom_pressure_cascade_airlock_audit",
                    wave = 14,
                    domain = "mep_coordination",
                    domainLabelTr = "MEP & Disiplinler Arası Koordinasyon",
                    standard = "ISO 14644 / EU GMP Annex 1 Cleanroom Pressure Cascade",
                    supportsRemediation = true,
                    titleTr = "Temiz Oda (Cleanroom) Basınç Kaskadı ve Hava Kilidi Denetçisi",
                    purposeTr = "İlaç, laboratuvar ve ameliyathane mahallerinde ISO 14644 basınç farkı (Pa) kaskadını ve saatlik hava değişimini (ACH) denetler.",
                    howItWorksTr = "Komşu temiz odalar arasındaki pozitif/negatif basınç gradyanını (≥10–15 Pa) ve hava kilidi (Airlock) kurgusunu kontrol eder.",
                    targetElementsTr = "Rooms / Spaces (Cleanrooms, Airlocks, Operating Rooms)",
                    remediationTr = "Basınç kaskadı ters veya hava değişimi yetersiz odaları işaretler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "seismic_bracing_nonstructural_audit",
                    wave = 14,
                    domain = "structural_site",
                    domainLabelTr = "Taşıyıcı Sistem & Saha",
                    standard = "ASCE 7 Ch.13 / TBDY 2018 Ch.6 Non-Structural Seismic Restraint",
                    supportsRemediation = true,
                    titleTr = "TBDY 2018 / ASCE 7 Yapısal Olmayan MEP Sismik Askı Denetçisi",
                    purposeTr = "Depremde düşme riski taşıyan ağır mekanik ekipman, ana hava kanalı ve boru hatlarında sismik halat/gergi ihtiyacını denetler.",
                    howItWorksTr = "TBDY 2018 Bölüm 6 ve ASCE 7 Bölüm 13'e göre boru/kanal çapı, ağırlık ve askı aralığını analiz eder.",
                    targetElementsTr = "Ducts, Pipes, CableTrays, Mechanical Equipment",
                    remediationTr = "Sismik sönümleyici/destek gerektiren MEP hatlarını seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "fm_asset_barcode_preventive_maintenance_audit",
                    wave = 14,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "ISO 19650-3 / SFG20 / COBie Digital Twin FM Handover",
                    supportsRemediation = true,
                    titleTr = "Tesis Yönetimi (FM / Dijital İkiz) Barkod ve Bakım Takvimi Denetçisi",
                    purposeTr = "İşletme (ISO 19650-3) teslimatı için mekanik/elektrik cihazlarda Asset Tag (Barkod), seri no, garanti ve bakım periyodu verilerini denetler.",
                    howItWorksTr = "SFG20 ve COBie standartlarına göre ekipmanların işletme parametrelerini ve servis boşluklarını kontrol eder.",
                    targetElementsTr = "Mechanical Equipment, Electrical Equipment, Plumbing Fixtures",
                    remediationTr = "Barkod veya bakım verisi eksik cihazları listeler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "modular_prefab_volumetric_split_audit",
                    wave = 14,
                    domain = "structural_site",
                    domainLabelTr = "Taşıyıcı Sistem & Saha",
                    standard = "DfMA Volumetric Pod & Multi-Trade Skid Transport QA",
                    supportsRemediation = true,
                    titleTr = "Modüler Prefabrikasyon (DfMA) Nakliye Boyut ve Ağırlık Denetçisi",
                    purposeTr = "Fabrikada üretilecek banyo podları veya MEP skid modüllerinin tır nakliye sınırlarını (genişlik, yükseklik, tonaj) aşmadığını doğrular.",
                    howItWorksTr = "Assembly ve modül gruplarının 3B zarf boyutlarını ve ağırlık merkezini karayolu taşıma limitleriyle kıyaslar.",
                    targetElementsTr = "Assemblies, Model Groups, Structural Connections",
                    remediationTr = "Nakliye/vinç sınırını aşan modülleri işaretler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "radiant_hydronic_loop_manifold_audit",
                    wave = 15,
                    domain = "mep_coordination",
                    domainLabelTr = "MEP & Disiplinler Arası Koordinasyon",
                    standard = "EN 1264 / ASHRAE Radiant Floor & Chilled Ceiling Hydronics",
                    supportsRemediation = true,
                    titleTr = "Yerden Isıtma / Soğutma Tavan Hidronik Devre ve Kollektör Denetçisi",
                    purposeTr = "EN 1264 standardına göre yerden ısıtma devre uzunluklarını (maks. 100–120 m), basınç kaybını ve kollektör dengesini denetler.",
                    howItWorksTr = "Hidronik boru devrelerini ve manifold ekipmanlarını tarayarak aşırı uzun/dengesiz loop'ları tespit eder.",
                    targetElementsTr = "Pipes, Mechanical Equipment (Manifolds)",
                    remediationTr = "Bölünmesi gereken aşırı uzun hidronik devreleri raporlar."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "lightning_protection_earthing_lps_audit",
                    wave = 15,
                    domain = "mep_coordination",
                    domainLabelTr = "MEP & Disiplinler Arası Koordinasyon",
                    standard = "IEC 62305 / NFPA 780 Lightning Protection & Earthing Ring",
                    supportsRemediation = true,
                    titleTr = "Yıldırımdan Korunma (IEC 62305) ve Topraklama Tesisi Denetçisi",
                    purposeTr = "Çatı paratoner/faraday kafesi iniş iletkeni aralıklarını ve temel topraklama geçiş direncini (≤10 Ohm) denetler.",
                    howItWorksTr = "IEC 62305 koruma sınıfına (LPS I–IV) göre yakalama ucu, iniş iletkeni ve eşpotansiyel bara verilerini kontrol eder.",
                    targetElementsTr = "Electrical Equipment, Specialty Equipment, Roofs",
                    remediationTr = "İniş iletkeni eksik veya direnci yüksek noktaları işaretler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "commissioning_cx_ist_handover_audit",
                    wave = 15,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "ASHRAE Guideline 0 / Standard 202 / CIBSE Code M Cx & IST",
                    supportsRemediation = true,
                    titleTr = "Devreye Alma (ASHRAE Cx / IST) ve Test-Dengeleme (TAB) Denetçisi",
                    purposeTr = "Bina teslimatı öncesi mekanik/elektrik sistemlerin Ön Devreye Alma, Fonksiyonel Test (FPT) ve Entegre Sistem Testi (IST) tamamlanma oranını ölçer.",
                    howItWorksTr = "Kritik MEP sistemlerinin ASHRAE Guideline 0 / CIBSE Code M test ve debi dengeleme (TAB) kayıtlarını denetler.",
                    targetElementsTr = "Mechanical Equipment, Electrical Equipment, Air Terminals",
                    remediationTr = "Devreye alma testi tamamlanmamış ekipmanları listeler."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "facade_curtain_anchor_wind_load_audit",
                    wave = 15,
                    domain = "structural_site",
                    domainLabelTr = "Taşıyıcı Sistem & Saha",
                    standard = "EN 13830 / ASTM E2307 Facade Anchor & Wind Load Deflection",
                    supportsRemediation = true,
                    titleTr = "Cephe Ankrajı Rüzgar Yükü, Sehim (L/175) ve Kat Arası Derz Denetçisi",
                    purposeTr = "EN 13830 ve ASTM E2307'ye göre giydirme cephe kayıtlarının rüzgar sehimi, ankraj kapasitesi ve katlar arası yangın bariyerini denetler.",
                    howItWorksTr = "Cephe kayıt açıklıklarını, rüzgar basıncını ve kat döşemesi kenarı (slab-edge) hareket derzini analiz eder.",
                    targetElementsTr = "Curtain Wall Mullions, Curtain Panels, Structural Connections",
                    remediationTr = "Sehim veya ankraj kapasitesi aşımı olan cephe bölgelerini seçer."
                },
                new MasterGuideEngineEntry
                {
                    engineId = "enterprise_75_engine_catalog",
                    wave = 15,
                    domain = "model_governance_bim_standards",
                    domainLabelTr = "Model Yönetişimi & ISO 19650",
                    standard = "Veltavex 75-Engine 15-Wave Enterprise BIM Synthesizer",
                    supportsRemediation = false,
                    titleTr = "Veltavex 75 Motorlu (15 Dalga) Kurumsal BIM Sentezleyicisi",
                    purposeTr = "Mimari, Statik, MEP, Sürdürülebilirlik, Yangın ve Dijital İkiz alanlarındaki tüm 75 motoru tek merkezden doğrular ve yönetir.",
                    howItWorksTr = "75 çekirdek (core) ve 75 servis (service) modülünün çalışma zamanı bütünlüğünü ve model genel hazırlık puanını hesaplar.",
                    targetElementsTr = "Tüm Revit Projesi (75 BIM Motoru)",
                    remediationTr = "Tüm motorları koordine eder ve tek tıkla toplu iyileştirme başlatır."
                }
            };
        }
    }
}
