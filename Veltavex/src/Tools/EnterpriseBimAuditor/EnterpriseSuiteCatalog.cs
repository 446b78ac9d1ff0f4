/*
 * Holds a fixed catalog of five audit suites, each a Turkish and English definition with its
 * engine ids, and answers lookups over it. Scope strings first pass through NormalizeSuiteKey,
 * then resolve to one suite's engines, a stage range, or the full engine list. Per-engine lookups
 * say whether an engine is heavy, what remediation kind it has and whether it links to a dedicated
 * tool, using static sets plus a map built lazily from Enterprise75Catalog. A second path keeps a
 * per-model JSON run history: AppendAuditHistoryEntry loads it through LoadAuditHistory, adds a
 * summary row, trims and rewrites the file, and RenderAuditTrendSparklineSvg draws those rows as
 * an inline SVG trend.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>
    /// Immutable description of one suite in Turkish and English. The constructor stores every
    /// argument as given, with no null or format checks, and EngineIds keeps the list reference it
    /// receives, which here is the string array from AllSuites.
    /// </summary>
    public sealed class EnterpriseSuiteDefinition
    {
        public string Id { get; }
        public int Order { get; }
        public string TitleTr { get; }
        public string TitleEn { get; }
        public string ShortTitleTr { get; }
        public string ShortTitleEn { get; }
        public string DescriptionTr { get; }
        public string DescriptionEn { get; }
        public string IconName { get; }
        public string AccentHex { get; }
        /// <summary>
        /// Engine ids that belong to this suite; SuiteByEngine inverts these lists for reverse
        /// lookup.
        /// </summary>
        public IReadOnlyList<string> EngineIds { get; }

        public EnterpriseSuiteDefinition(
            string id,
            int order,
            string titleTr,
            string titleEn,
            string shortTitleTr,
            string shortTitleEn,
            string descriptionTr,
            string descriptionEn,
            string iconName,
            string accentHex,
            IReadOnlyList<string> engineIds)
        {
            Id = id;
            Order = order;
            TitleTr = titleTr;
            TitleEn = titleEn;
            ShortTitleTr = shortTitleTr;
            ShortTitleEn = shortTitleEn;
            DescriptionTr = descriptionTr;
            DescriptionEn = descriptionEn;
            IconName = iconName;
            AccentHex = accentHex;
            EngineIds = engineIds;
        }
    }

    /// <summary>
    /// Static lookup surface over the suites and engine ids. All tables are readonly statics, and
    /// the two Lazy maps are built on first use, so the first GetRemediationKind or
    /// GetSuiteForEngine call pays the construction cost.
    /// </summary>
    public static class EnterpriseSuiteCatalog
    {
        /// <summary>
        /// These are the canonical suite keys returned by NormalizeSuiteKey. SuiteHub has no entry
        /// in AllSuites, so it acts as the catch-all scope rather than a real suite.
        /// </summary>
        public const string SuiteHub = "hub";
        public const string SuiteBepGovernance = "bep_governance";
        public const string SuiteDocsSheets = "docs_sheets";
        public const string SuiteArchSafetyEsg = "arch_safety_esg";
        public const string SuiteMepClash = "mep_clash";
        public const string SuiteStructSiteFm = "struct_site_fm";

        /// <summary>
        /// Declaration order matches each Order value from 1 to 5 and is the order Suites exposes.
        /// Engine ids are compared ordinally elsewhere, so their case and spelling must match
        /// exactly.
        /// </summary>
        private static readonly IReadOnlyList<EnterpriseSuiteDefinition> AllSuites = new List<EnterpriseSuiteDefinition>
        {
            new EnterpriseSuiteDefinition(
                SuiteBepGovernance, 1,
                "BEP, ISO 19650 & Model Yönetişimi",
                "BEP, ISO 19650 & Governance",
                "BEP & Yönetişim",
                "BEP & Governance",
                "ISO 19650 CDE, BEP karnesi, LOIN parametre matrisi, Shared Parameter GUID, IFC4/COBie, link/workset/faz ve family hijyeni.",
                "ISO 19650 CDE, BEP scorecard, LOIN parameter matrix, shared parameter GUIDs, IFC4/COBie, links/worksets/phases and model hygiene.",
                "shield",
                "#1763AB",
                new[]
                {
                    "beps_iso19650_cde_naming_audit",
                    "bep_compliance_scorecard_generator",
                    "parameter_matrix_audit",
                    "shared_parameter_guid_governance",
                    "ifc_cobie_export_readiness",
                    "link_coordination_audit",
                    "workset_governance_audit",
                    "phase_demolition_audit",
                    "design_option_governance_audit",
                    "family_performance_audit",
                    "group_assembly_hygiene_audit",
                    "cad_import_dwg_hygiene_audit",
                    "warning_clustering_root_cause",
                    "material_governance",
                    "remediation_planner",
                    "audit_snapshot_diff",
                    "executive_report",
                    "master_bim_coordinator",
                    "enterprise_55_engine_registry",
                    "enterprise_75_engine_catalog",
                }),
            new EnterpriseSuiteDefinition(
                SuiteDocsSheets, 2,
                "Pafta, Görünüm & Dokümantasyon QA",
                "Sheets, Views & Documentation QA",
                "Pafta & Doküman",
                "Sheets & Docs",
                "Görünüm şablonu, Crop/Scale, Scope Box, Filter ezmesi, Titleblock margin, pafta/viewport, revizyon, transmittal ve ölçü/etiket QA.",
                "View templates, crop/scale, scope boxes, filter overrides, titleblock margins, viewports, revision clouds, transmittals and dimension/tag QA.",
                "layers",
                "#0F766E",
                new[]
                {
                    "sheet_viewport_audit",
                    "template_compliance",
                    "annotation_collision_audit",
                    "offline_qc_rules",
                    "category_visibility_audit",
                    "typography_audit",
                    "dimension_chain_audit",
                    "transmittal_readiness_audit",
                    "schedule_governance_audit",
                    "view_crop_scale_audit",
                    "scope_box_section_box_audit",
                    "view_filter_graphic_override_audit",
                    "keynote_specification_audit",
                    "revision_cloud_issuance_audit",
                    "titleblock_sheet_margin_audit",
                }),
            new EnterpriseSuiteDefinition(
                SuiteArchSafetyEsg, 3,
                "Mimari, Yangın Güvenliği & ESG",
                "Architecture, Life Safety & ESG",
                "Mimari & ESG",
                "Arch & Safety/ESG",
                "Mahal/kaplama, duvar/cephe/açıklık, yangın kaçışı (NFPA 101), merdiven Blondel, erişilebilirlik (ADA/TS 9111), akustik, gün ışığı ve LCA karbon.",
                "Rooms/finishes, walls/facades/openings, fire egress (NFPA 101), stair Blondel, ADA/TS 9111 accessibility, acoustics, daylight and embodied carbon.",
                "compass",
                "#047857",
                new[]
                {
                    "room_finish_analytics",
                    "wall_coordination_audit",
                    "room_sync_planner",
                    "spatial_3d_readiness",
                    "wall_elevation_planner",
                    "door_window_opening_audit",
                    "stair_railing_compliance_audit",
                    "curtain_wall_grid_audit",
                    "fire_egress_travel_audit",
                    "acoustic_thermal_envelope_audit",
                    "energy_daylight_glazing_audit",
                    "accessibility_ada_clearance_audit",
                    "embodied_carbon_lca_calculator",
                    "roof_drainage_parapet_audit",
                    "room_acoustics_rt60_sabine_audit",
                }),
            new EnterpriseSuiteDefinition(
                SuiteMepClash, 4,
                "MEP, Çakışma & Özel Tesisat",
                "MEP, Clash & Specialty Systems",
                "MEP & Çakışma",
                "MEP & Clash",
                "3B voxel çakışma, rezervasyon boşluğu, MEP açık uç/bağlantı, elektrik pano, ıslak hacim eğimi, plenum, damper, medikal gaz ve temiz oda.",
                "3D voxel clash detection, penetration clearance, MEP connectivity, panel load balance, wet slopes, plenums, dampers, medical gas and cleanrooms.",
                "bolt",
                "#B45309",
                new[]
                {
                    "penetration_clearance_audit",
                    "floor_ceiling_plenum_audit",
                    "mep_system_connectivity_audit",
                    "clash_avoidance_spatial_index",
                    "wet_area_plumbing_slope_audit",
                    "electrical_panel_circuit_load_audit",
                    "fire_damper_smoke_compartment_audit",
                    "medical_gas_piping_zone_valve_audit",
                    "cleanroom_pressure_cascade_airlock_audit",
                    "radiant_hydronic_loop_manifold_audit",
                    "lightning_protection_earthing_lps_audit",
                }),
            new EnterpriseSuiteDefinition(
                SuiteStructSiteFm, 5,
                "Statik, Arazi, 5D Metraj & FM/Cx",
                "Structural, Site, 5D QTO & FM/Cx",
                "Statik, 5D & FM",
                "Struct, 5D & FM",
                "Aks/kot, arazi/Toposolid, kolon/kiriş, paspayı (TS 500), sismik askı, otopark, asansör, cephe ankraj, DfMA, QTO/BOQ maliyet, FM ve devreye alma (Cx).",
                "Grids/levels, site/toposolid, framing/columns, rebar cover, seismic bracing, parking, shafts, facade anchors, DfMA, 5D QTO/BOQ, FM and commissioning.",
                "box",
                "#6D28D9",
                new[]
                {
                    "datum_alignment_audit",
                    "structural_framing_column_audit",
                    "site_coordinate_survey_audit",
                    "subregion_toposolid_grading_audit",
                    "parking_vehicular_circulation_audit",
                    "elevator_shaft_core_coordination_audit",
                    "rebar_concrete_cover_congestion_audit",
                    "seismic_bracing_nonstructural_audit",
                    "modular_prefab_volumetric_split_audit",
                    "facade_curtain_anchor_wind_load_audit",
                    "qto_variance_audit",
                    "boq_cost_code_reconciliation_audit",
                    "fm_asset_barcode_preventive_maintenance_audit",
                    "commissioning_cx_ist_handover_audit",
                }),
        };

        /// <summary>
        /// Engine ids treated as heavy sheet and viewport work; the ordinal comparer makes
        /// membership case-sensitive.
        /// </summary>
        public static readonly HashSet<string> HeavySheetViewportEngineIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "sheet_viewport_audit",
            "titleblock_sheet_margin_audit",
            "transmittal_readiness_audit",
        };

        /// <summary>
        /// Trims before the lookup, so " sheet_viewport_audit " matches but "Sheet_Viewport_Audit"
        /// does not. Null or whitespace input returns false without touching the set.
        /// </summary>
        public static bool IsHeavySheetViewportEngine(string engineId)
        {
            return !string.IsNullOrWhiteSpace(engineId) && HeavySheetViewportEngineIds.Contains(engineId.Trim());
        }

        /// <summary>
        /// Engines whose remediation edits the model. Only GetRemediationKind reads this set, and
        /// only after the catalog says the engine supports remediation, so membership alone never
        /// yields MODEL_FIX.
        /// </summary>
        private static readonly HashSet<string> ModelFixEngineIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "remediation_planner", "template_compliance", "parameter_matrix_audit", "sheet_viewport_audit",
            "wall_coordination_audit", "wall_elevation_planner", "room_sync_planner", "spatial_3d_readiness",
            "material_governance", "typography_audit", "dimension_chain_audit", "phase_demolition_audit",
            "annotation_collision_audit", "titleblock_sheet_margin_audit", "keynote_specification_audit",
            "schedule_governance_audit", "cad_import_dwg_hygiene_audit", "design_option_governance_audit",
            "revision_cloud_issuance_audit", "transmittal_readiness_audit", "datum_alignment_audit",
            "site_coordinate_survey_audit", "floor_ceiling_plenum_audit", "door_window_opening_audit",
            "curtain_wall_grid_audit", "category_visibility_audit", "view_crop_scale_audit", "scope_box_section_box_audit",
            "accessibility_ada_clearance_audit", "group_assembly_hygiene_audit", "view_filter_graphic_override_audit",
            "parking_vehicular_circulation_audit", "room_acoustics_rt60_sabine_audit", "fire_damper_smoke_compartment_audit",
            "link_coordination_audit", "ifc_cobie_export_readiness", "beps_iso19650_cde_naming_audit",
            "rebar_concrete_cover_congestion_audit", "boq_cost_code_reconciliation_audit",
        };

        /// <summary>
        /// Maps an engine id to a command target plus English and Turkish titles for a separate
        /// tool. Engines without an entry get null from GetDedicatedToolLink, and several engines
        /// may share one target, as the four solve.health rows do.
        /// </summary>
        private static readonly Dictionary<string, (string Target, string TitleEn, string TitleTr)> DedicatedToolLinks =
            new Dictionary<string, (string, string, string)>(StringComparer.Ordinal)
            {
                { "remediation_planner", ("solve.health", "Model Health Auditor", "Model Health Auditor") },
                { "warning_clustering_root_cause", ("solve.health", "Model Health Auditor", "Model Health Auditor") },
                { "cad_import_dwg_hygiene_audit", ("solve.health", "Model Health Auditor", "Model Health Auditor") },
                { "family_performance_audit", ("solve.health", "Model Health Auditor", "Model Health Auditor") },
                { "template_compliance", ("solve.naming_controller", "Template Controller", "Template Controller") },
                { "offline_qc_rules", ("solve.ai_qc", "AI QC Checker", "AI QC Checker") },
                { "room_finish_analytics", ("solve.room_materials", "Room Material Collector", "Room Material Collector") },
                { "room_sync_planner", ("solve.room_sync", "Room Parameter Synchronizer", "Room Parameter Synchronizer") },
                { "spatial_3d_readiness", ("solve.room_to_3d", "RoomTo3D", "RoomTo3D") },
                { "wall_elevation_planner", ("solve.wall_elevations", "Wall Elevations Studio", "Wall Elevations Studio") },
                { "penetration_clearance_audit", ("solve.wall_openings", "Wall Opening By Elements", "Wall Opening By Elements") },
                { "sheet_viewport_audit", ("solve.viewport_liner", "Viewport Line", "Viewport Line") },
                { "dimension_chain_audit", ("solve.dimension_inspector", "Dimension Inspector", "Dimension Inspector") },
                { "typography_audit", ("solve.capitalizer", "Capitalizer", "Capitalizer") },
                { "category_visibility_audit", ("solve.remove_categories", "Remove Categories", "Remove Categories") },
            };

        /// <summary>
        /// Built once, on first access, from Enterprise75Catalog.Engines(): each engine's engine_id
        /// becomes a key, and its supports_remediation value, read through EnterpriseEvidence.B,
        /// becomes the flag. Engines with an empty id are skipped, and a repeated id keeps the last
        /// value seen.
        /// </summary>
        private static readonly Lazy<Dictionary<string, bool>> SupportsRemediationById = new Lazy<Dictionary<string, bool>>(
            () =>
            {
                var map = new Dictionary<string, bool>(StringComparer.Ordinal);
                foreach (var d in Enterprise75Catalog.Engines())
                {
                    var id = EnterpriseEvidence.S(EnterpriseEvidence.Get(d, "engine_id"));
                    if (!string.IsNullOrEmpty(id))
                        map[id] = EnterpriseEvidence.B(EnterpriseEvidence.Get(d, "supports_remediation"));
                }

                return map;
            });

        /// <summary>
        /// Reverse index from engine id to owning suite, built lazily from AllSuites. If an id were
        /// listed under two suites, the later suite would overwrite the earlier one.
        /// </summary>
        private static readonly Lazy<Dictionary<string, EnterpriseSuiteDefinition>> SuiteByEngine =
            new Lazy<Dictionary<string, EnterpriseSuiteDefinition>>(() =>
            {
                var map = new Dictionary<string, EnterpriseSuiteDefinition>(StringComparer.Ordinal);
                foreach (var suite in AllSuites)
                {
                    foreach (var eid in suite.EngineIds)
                        map[eid] = suite;
                }

                return map;
            });

        /// <summary>
        /// Returns the shared list itself, in declaration order, rather than a copy.
        /// </summary>
        public static IReadOnlyList<EnterpriseSuiteDefinition> Suites => AllSuites;

        /// <summary>
        /// Runs the raw id through NormalizeSuiteKey first, so aliases such as "mep" or " Clash "
        /// find mep_clash. Keys that normalize to hub, a stage range, "bep" or "all" match no
        /// definition and return null.
        /// </summary>
        public static EnterpriseSuiteDefinition GetSuite(string suiteId)
        {
            var key = NormalizeSuiteKey(suiteId);
            return AllSuites.FirstOrDefault(s => string.Equals(s.Id, key, StringComparison.Ordinal));
        }

        /// <summary>
        /// Trimmed, case-sensitive lookup; null, blank or unknown ids return null. Reading
        /// SuiteByEngine.Value here triggers the one-time index build.
        /// </summary>
        public static EnterpriseSuiteDefinition GetSuiteForEngine(string engineId)
        {
            var eid = (engineId ?? string.Empty).Trim();
            return eid.Length > 0 && SuiteByEngine.Value.TryGetValue(eid, out var s) ? s : null;
        }

        /// <summary>
        /// Trims the scope string, lower-cases it with the invariant culture, then maps each alias
        /// onto one canonical key. The canonical keys are the five suite ids, hub, the stage ranges
        /// "1-4", "5-8", "9-12" and "13-15", plus "bep" and "all". Null, empty and unrecognized
        /// text all fall back to hub, so " Stage2 " becomes "5-8" and "xyz" becomes "hub".
        /// </summary>
        public static string NormalizeSuiteKey(string raw)
        {
            var key = (raw ?? string.Empty).Trim().ToLowerInvariant();
            switch (key)
            {
                case SuiteHub:
                case "":
                    return SuiteHub;
                case SuiteBepGovernance:
                case "bep_iso19650":
                case "governance":
                    return SuiteBepGovernance;
                case SuiteDocsSheets:
                case "sheets_docs":
                case "documentation":
                    return SuiteDocsSheets;
                case SuiteArchSafetyEsg:
                case "architecture":
                case "arch":
                    return SuiteArchSafetyEsg;
                case SuiteMepClash:
                case "mep":
                case "clash":
                    return SuiteMepClash;
                case SuiteStructSiteFm:
                case "structural":
                case "struct_fm":
                    return SuiteStructSiteFm;
                // Both the range spellings and the stageN spellings collapse to the dash form that
                // GetEngineIdsForScope passes to EnterpriseSession.GetStageEngineIds.
                case "1-4":
                case "1_4":
                case "stage_1_4":
                case "stage1":
                    return "1-4";
                case "5-8":
                case "5_8":
                case "stage_5_8":
                case "stage2":
                    return "5-8";
                case "9-12":
                case "stage_9_12":
                case "9_12":
                case "stage3":
                    return "9-12";
                case "13-15":
                case "stage_13_15":
                case "13_15":
                case "stage4":
                    return "13-15";
                // "bep" stays its own key and does not map to bep_governance; only "bep_iso19650",
                // "governance" or the full id reach that suite.
                case "bep":
                case "lod":
                    return "bep";
                case "all":
                case "tumu":
                    return "all";
                default:
                    return SuiteHub;
            }
        }

        /// <summary>
        /// Resolves a normalized scope in three tiers. A suite id yields that suite's own EngineIds
        /// list. A stage range or "all" is handed to EnterpriseSession.GetStageEngineIds. Hub or
        /// "bep" yields every engine id from Enterprise75Catalog, with empty ids dropped. Because
        /// unknown input normalizes to hub, a typo returns the full engine list rather than an
        /// empty one.
        /// </summary>
        public static IReadOnlyList<string> GetEngineIdsForScope(string scopeKey)
        {
            var key = NormalizeSuiteKey(scopeKey);
            var suite = AllSuites.FirstOrDefault(s => string.Equals(s.Id, key, StringComparison.Ordinal));
            if (suite != null)
                return suite.EngineIds;

            if (key == "1-4"
                || key == "5-8"
                || key == "9-12"
                || key == "13-15"
                || key == "all")
                return EnterpriseSession.GetStageEngineIds(key);

            if (key == SuiteHub || key == "bep")
            {
                // Builds a fresh list on each call, in the order Enterprise75Catalog.Engines()
                // yields.
                return Enterprise75Catalog.Engines()
                    .Select(e => EnterpriseEvidence.S(e["engine_id"]))
                    .Where(id => id.Length > 0)
                    .ToList();
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Sorts an engine into one of three kinds. It is AUDIT_ONLY when the id is blank, absent
        /// from the catalog map, or its supports_remediation flag is false. Otherwise it is
        /// MODEL_FIX when the id is in ModelFixEngineIds, and AUDIT_STAMP when it is not. For
        /// example, an id the catalog marks as supporting remediation but missing from
        /// ModelFixEngineIds comes back AUDIT_STAMP.
        /// </summary>
        public static string GetRemediationKind(string engineId)
        {
            var eid = (engineId ?? string.Empty).Trim();
            if (eid.Length == 0 || !SupportsRemediationById.Value.TryGetValue(eid, out var supports) || !supports)
                return "AUDIT_ONLY";
            return ModelFixEngineIds.Contains(eid) ? "MODEL_FIX" : "AUDIT_STAMP";
        }

        /// <summary>
        /// Trims the id and returns its tuple from DedicatedToolLinks. Blank or unmapped ids return
        /// null, and the match is case-sensitive.
        /// </summary>
        public static (string Target, string TitleEn, string TitleTr)? GetDedicatedToolLink(string engineId)
        {
            var eid = (engineId ?? string.Empty).Trim();
            if (eid.Length <= 0 || !DedicatedToolLinks.TryGetValue(eid, out var link))
                return null;
            return (link.Target, link.TitleEn, link.TitleTr);
        }

        /// <summary>
        /// Turns a model key into a per-user history file path. Every character other than a
        /// letter, digit, underscore or hyphen becomes an underscore, the result is cut to 48
        /// characters, and the file goes under ApplicationData\Veltavex\EnterpriseAuditHistory. For
        /// instance "Tower A.rvt" becomes "Tower_A_rvt_history.json" there. A blank key uses
        /// "model", and the temp folder is used when ApplicationData is unavailable.
        /// </summary>
        public static string DefaultPersistentHistoryPath(string modelKey = "Revit_BIM_Model")
        {
            var raw = string.IsNullOrWhiteSpace(modelKey) ? "model" : modelKey.Trim();
            // char.IsLetterOrDigit accepts Unicode letters, so characters such as ğ or ş survive
            // into the file name.
            var safe = new string(raw.Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').ToArray());
            if (safe.Length > 48)
                safe = safe.Substring(0, 48);
            if (string.IsNullOrEmpty(safe))
                safe = "model";
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
                appData = Path.GetTempPath();
            return Path.Combine(appData, "Veltavex", "EnterpriseAuditHistory", safe + "_history.json");
        }

        /// <summary>
        /// Reads the history file as a JSON array of objects and returns each object as a
        /// dictionary with string keys and ordinal lookup. A blank path, a missing file or a
        /// non-array root yields an empty list. Array items that are not objects, and objects with
        /// no keys, are skipped.
        /// </summary>
        public static List<Dictionary<string, object>> LoadAuditHistory(string historyPath)
        {
            var outList = new List<Dictionary<string, object>>();
            if (string.IsNullOrWhiteSpace(historyPath) || !File.Exists(historyPath))
                return outList;
            // Read and parse failures are swallowed by the catch below. They occur before any row
            // is added, so the caller gets an empty list, which is why AppendAuditHistoryEntry
            // probes the file itself first.
            try
            {
                var json = File.ReadAllText(historyPath);
                var parsed = Json.Parse(json, 128) as System.Collections.IList;
                if (parsed == null)
                    return outList;
                foreach (var item in parsed)
                {
                    if (!(item is System.Collections.IDictionary raw))
                        continue;
                    var norm = new Dictionary<string, object>(StringComparer.Ordinal);
                    // Keys are stringified with the invariant culture; if two raw keys stringify
                    // alike, they collapse and the later value wins.
                    foreach (System.Collections.DictionaryEntry de in raw)
                        norm[Convert.ToString(de.Key, CultureInfo.InvariantCulture) ?? string.Empty] = de.Value;
                    if (norm.Count > 0)
                        outList.Add(norm);
                }
            }
            catch
            {
                // Ignore corrupt history files.
            }

            return outList;
        }

        /// <summary>
        /// Summarizes one synthesis result into a history row and appends it to the rows already on
        /// disk. It keeps only the newest maxEntries rows, never fewer than 2, atomically rewrites
        /// the file, and returns the kept rows oldest first. A null synthesis gives a score of 0, 0
        /// executed and 0 flagged. A null or empty historyPath makes Path.GetFullPath throw after
        /// the row is built.
        /// </summary>
        public static List<Dictionary<string, object>> AppendAuditHistoryEntry(
            IDictionary<string, object> synthesis,
            string historyPath,
            string modelTitle = "Revit BIM Model",
            string scopeKey = "hub",
            int maxEntries = 20,
            string timestampIso = null)
        {
            // An existing history that cannot be opened must not be replaced by a one-row list.
            if (!string.IsNullOrWhiteSpace(historyPath) && File.Exists(historyPath))
                using (File.OpenRead(historyPath)) { }
            // Loading comes after the open probe above, so a locked or unreadable file has already
            // thrown out of this method. An empty result here therefore means a missing or
            // unparsable file, and that file is then rewritten with only the new row.
            var entries = LoadAuditHistory(historyPath);
            double score = 0d;
            if (synthesis != null && synthesis.TryGetValue("readiness_score", out var sObj) && sObj != null)
                score = Convert.ToDouble(sObj, CultureInfo.InvariantCulture);
            int executed = 0;
            if (synthesis != null && synthesis.TryGetValue("executed_engine_count", out var eObj) && eObj != null)
                executed = Convert.ToInt32(eObj, CultureInfo.InvariantCulture);
            // Counts engines whose status string is exactly CRITICAL, WARNING, FAIL or ERROR. The
            // match is case-sensitive, so "warning" or "PASS" add nothing; statuses A=FAIL,
            // B=PASS, C=WARNING give a flagged count of 2.
            var statuses = synthesis != null && synthesis.TryGetValue("engine_statuses_by_id", out var stObj) ? stObj as System.Collections.IDictionary : null;
            int flagged = 0;
            if (statuses != null)
            {
                foreach (System.Collections.DictionaryEntry de in statuses)
                {
                    var st = Convert.ToString(de.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    if (st == "CRITICAL" || st == "WARNING" || st == "FAIL" || st == "ERROR")
                        flagged++;
                }
            }

            // The row keys readiness_score and flagged_count are the ones
            // RenderAuditTrendSparklineSvg reads. The timestamp defaults to local time with no
            // offset, and scope is stored normalized, so "MEP" is saved as mep_clash.
            var row = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["timestamp_iso"] = string.IsNullOrWhiteSpace(timestampIso)
                    ? DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
                    : timestampIso.Trim(),
                ["model_title"] = string.IsNullOrWhiteSpace(modelTitle) ? "Revit BIM Model" : modelTitle.Trim(),
                ["scope"] = NormalizeSuiteKey(scopeKey),
                ["readiness_score"] = PyText.Round(score, 1),
                ["executed_count"] = executed,
                ["flagged_count"] = flagged,
            };
            entries.Add(row);
            // The floor of 2 keeps at least two points for the trend line, and trimming drops the
            // oldest rows. With maxEntries 20 and 21 rows after the append, Skip(1) keeps the
            // newest 20; maxEntries 0 keeps 2.
            int cap = Math.Max(2, maxEntries);
            if (entries.Count > cap)
                entries = entries.Skip(entries.Count - cap).ToList();

            // Creates the target directory when it is missing, then serializes the whole list and
            // passes it to UserConfig.AtomicWrite.
            var full = Path.GetFullPath(historyPath);
            var dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            UserConfig.AtomicWrite(full, Json.Serialize(entries, false, 2, false, false));
            return entries;
        }

        /// <summary>
        /// Draws history rows as a small inline SVG. Readiness scores form a green polyline on a
        /// fixed 0 to 100 scale, and flagged counts form a dashed red polyline scaled to their own
        /// maximum. Each run gets a dot, and the title shows the latest score change. Null or empty
        /// input returns an empty string, and rows missing either key plot as 0.
        /// </summary>
        public static string RenderAuditTrendSparklineSvg(
            IReadOnlyList<Dictionary<string, object>> entries,
            bool isEn = false,
            int width = 320,
            int height = 74)
        {
            if (entries == null || entries.Count == 0)
                return string.Empty;

            // Non-positive sizes fall back to the defaults, and anything smaller than 200 by 56 is
            // raised to that size, so width 150 renders at 200.
            var w = Math.Max(200, width <= 0 ? 320 : width);
            var h = Math.Max(56, height <= 0 ? 74 : height);
            var padL = 12;
            var padR = 12;
            var padT = 20;
            var padB = 14;
            // The padding leaves room for the title row above the plot; with the default 320 by
            // 74, the plot is 296 wide and 40 tall.
            var plotW = Math.Max(40, w - padL - padR);
            var plotH = Math.Max(20, h - padT - padB);
            // Scores are clamped to 0 to 100 and flagged counts are floored at 0, so out-of-range
            // history values stay inside the plot.
            var scores = entries.Select(e =>
                e.TryGetValue("readiness_score", out var v) && v != null ? Math.Max(0d, Math.Min(100d, Convert.ToDouble(v, CultureInfo.InvariantCulture))) : 0d).ToList();
            var flagged = entries.Select(e =>
                e.TryGetValue("flagged_count", out var v) && v != null ? Math.Max(0d, Convert.ToDouble(v, CultureInfo.InvariantCulture)) : 0d).ToList();
            // Held at 1 or more, so an all-zero flagged series draws along the baseline instead of
            // dividing by zero.
            var maxFlag = Math.Max(1d, flagged.Max());

            // Maps a run index and value to an "x,y" string with one decimal in the invariant
            // culture. Runs spread evenly across the plot width, a single run sits at the centre,
            // and y is inverted because SVG y grows downward. With the defaults, five runs and a
            // score of 75, index 2 gives x = 12 + 296*2/4 = 160 and y = 20 + 40 - 0.75*40 = 30, so
            // "160.0,30.0".
            string PointAtF(int idx, double val, double maxVal)
            {
                var x = entries.Count == 1 ? padL + plotW * 0.5 : padL + plotW * idx / (double)Math.Max(entries.Count - 1, 1);
                var frac = Math.Max(0d, Math.Min(1d, val / Math.Max(1d, maxVal)));
                var y = padT + plotH - frac * plotH;
                return x.ToString("0.0", CultureInfo.InvariantCulture) + "," + y.ToString("0.0", CultureInfo.InvariantCulture);
            }

            // PointAtI plots scores against a fixed 100, while PointAt plots flagged counts
            // against maxFlag.
            string PointAtI(int i) => PointAtF(i, scores[i], 100d);

            string PointAt(int i) => PointAtF(i, flagged[i], maxFlag);

            var scorePts = Enumerable.Range(0, entries.Count).Select(PointAtI).ToList();
            var flagPts = Enumerable.Range(0, entries.Count).Select(PointAt).ToList();
            // With two or more runs, this is the last score minus the previous one, so 80 then
            // 82.5 gives "+2.5", and a zero change prints as "0.0". With one run, the title shows
            // that run's score instead of a change.
            var lastScore = entries.Count >= 2 ? PyText.Round(scores[scores.Count - 1] - scores[scores.Count - 2], 1) : scores[0];
            var deltaStr = entries.Count >= 2
                ? lastScore.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture)
                : scores[0].ToString("0.0", CultureInfo.InvariantCulture);
            var title = isEn
                ? $"Enterprise Trend ({entries.Count} runs) | Score Δ: {deltaStr}"
                : $"Kurumsal Trend ({entries.Count} tarama) | Skor Δ: {deltaStr}";
            var legend = isEn ? "Green: Score | Red: Flagged" : "Yeşil: Skor | Kırmızı: Riskli";

            var sb = new StringBuilder();
            // Title text is HTML-encoded both for the aria-label attribute and for the visible
            // text. Numeric attributes use invariant formatting so decimals stay as dots.
            sb.AppendFormat(CultureInfo.InvariantCulture, "<svg class=\"ent-trend-svg\" viewBox=\"0 0 {0} {1}\" width=\"{0}\" height=\"{1}\" role=\"img\" aria-label=\"{2}\">", w, h, WebUtility.HtmlEncode(title));
            sb.Append("<rect class=\"ent-trend-bg\" x=\"0\" y=\"0\" width=\"").Append(w).Append("\" height=\"").Append(h).Append("\" rx=\"6\"/>");
            sb.AppendFormat(CultureInfo.InvariantCulture, "<text class=\"ent-trend-title\" x=\"10\" y=\"13\" font-size=\"9.5\" font-weight=\"700\">{0}</text>", WebUtility.HtmlEncode(title));
            sb.AppendFormat(CultureInfo.InvariantCulture, "<text class=\"ent-trend-legend\" x=\"{0}\" y=\"13\" text-anchor=\"end\" font-size=\"8.5\">{1}</text>", w - 10, WebUtility.HtmlEncode(legend));

            // A line needs two points, so a single run renders only its dot. The flag line is
            // appended first so the score line draws over it.
            if (flagPts.Count >= 2)
                sb.Append("<polyline class=\"ent-trend-flag\" fill=\"none\" stroke=\"#DC2626\" stroke-width=\"1.6\" stroke-dasharray=\"3 2\" points=\"").Append(string.Join(" ", flagPts)).Append("\"/>");
            if (scorePts.Count >= 2)
                sb.Append("<polyline class=\"ent-trend-score\" fill=\"none\" stroke=\"#059669\" stroke-width=\"2\" points=\"").Append(string.Join(" ", scorePts)).Append("\"/>");
            // The dots reuse the score strings by splitting on the comma PointAtF emits, which
            // works because invariant "0.0" formatting never puts a comma inside a number. The
            // newest run gets a larger, darker dot.
            for (var i = 0; i < scorePts.Count; i++)
            {
                var parts = scorePts[i].Split(',');
                var fill = i == scorePts.Count - 1 ? "#047857" : "#10B981";
                var r = i == scorePts.Count - 1 ? "3.4" : "2.4";
                sb.AppendFormat(CultureInfo.InvariantCulture, "<circle class=\"ent-trend-dot\" cx=\"{0}\" cy=\"{1}\" r=\"{2}\" fill=\"{3}\"/>", parts[0], parts[1], r, fill);
            }

            sb.Append("</svg>");
            return sb.ToString();
        }
    }
}
