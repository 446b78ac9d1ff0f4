/*
 * Runs enterprise audit engines against a Revit document. Each engine id is looked up in a fixed
 * registry of collector delegates, and the engine's output is normalized into a result dictionary.
 * BeginBatchScope sets up a per-thread cache bound to one document, with a nesting depth counter.
 * The cache holds an executive audit scope, an element cache scope and the memoized result for
 * each engine; RunSingle reads and fills it, and RunPortfolio wraps a whole run in one scope.
 * AuditCatalogIntegrity checks each catalog engine id for a bound collector, and because the cache
 * is thread-static, scopes must be disposed on the thread that opened them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Tools.AiQcChecker;
using Veltavex.Tools.ModelHealthAuditor;
using Veltavex.Tools.WallOpeningByElements;
using CollectorRegistry = System.Collections.Generic.IReadOnlyDictionary<string, System.Func<Autodesk.Revit.DB.Document, System.Collections.Generic.Dictionary<string, object>>>;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>
    /// Stateless apart from the thread-static batch cache and the collector registry, which is
    /// built once when the type is first used.
    /// </summary>
    public static class EnterpriseAuditService
    {
        /// <summary>
        /// State for one batch on one document: the two shared scopes, the latest cancellation
        /// callback, memoized engine results and the count of open batch scopes.
        /// </summary>
        private sealed class EngineBatchCache
        {
            public EngineBatchCache(Document document, IDisposable executiveScope, IDisposable elementCacheScope)
            {
                Document = document;
                ExecutiveScope = executiveScope;
                ElementCacheScope = elementCacheScope;
            }

            public Document Document { get; }
            public IDisposable ExecutiveScope { get; }
            public IDisposable ElementCacheScope { get; }
            public Func<bool>? IsCancelled { get; set; }
            /// <summary>
            /// Keyed by the trimmed engine id and compared ordinally, so ids differing only in case
            /// are cached separately.
            /// </summary>
            public Dictionary<string, Dictionary<string, object?>> Results { get; } = new(StringComparer.Ordinal);
            /// <summary>
            /// The shared scopes are released only when this falls back to zero, so nested
            /// BeginBatchScope calls for the same document reuse one cache.
            /// </summary>
            public int Depth { get; set; }
        }

        /// <summary>
        /// Handle returned by BeginBatchScope; a handle created with ownsDepth false belongs to a
        /// rejected document, and disposing it changes nothing.
        /// </summary>
        private sealed class EngineBatchScope : IDisposable
        {
            private readonly bool _ownsDepth;
            private bool _disposed;

            public EngineBatchScope(bool ownsDepth)
            {
                _ownsDepth = ownsDepth;
            }

            public void Dispose()
            {
                // Makes Dispose idempotent, so disposing the same handle twice cannot decrement
                // the depth twice.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                if (!_ownsDepth || _engineBatchCache is null)
                {
                    return;
                }

                // Example: two nested scopes leave Depth at 2; the first dispose brings it to 1
                // and returns, and the second brings it to 0 and tears the cache down.
                _engineBatchCache.Depth--;
                if (_engineBatchCache.Depth > 0)
                {
                    return;
                }

                var executiveScope = _engineBatchCache.ExecutiveScope;
                var elementCacheScope = _engineBatchCache.ElementCacheScope;
                // The field is cleared before the scopes are disposed, so the thread no longer
                // sees this cache even if a Dispose call throws; the element cache is closed
                // before the executive scope, reversing their creation order.
                _engineBatchCache = null;
                elementCacheScope.Dispose();
                executiveScope.Dispose();
            }
        }

        /// <summary>
        /// Each thread gets its own cache, so a batch opened on one thread is invisible to
        /// RunSingle calls made on another thread.
        /// </summary>
        [ThreadStatic] private static EngineBatchCache? _engineBatchCache;

        /// <summary>
        /// Copies a result whose values are typed non-nullable into the nullable-valued shape the
        /// registry needs; the copy uses the default string comparer, not the source's comparer.
        /// </summary>
        private static Dictionary<string, object?> Adapt(Dictionary<string, object> source)
        {
            return source.ToDictionary(p => p.Key, p => (object?)p.Value);
        }

        /// <summary>
        /// Runs an evidence collector and stamps each row with the schema marker. It then evaluates
        /// the rows for the given domain, passing along the collector's own error, and projects the
        /// outcome into catalog form. The foreach casts every element to a string-keyed dictionary,
        /// so the collection's rows must have that type.
        /// </summary>
        private static Dictionary<string, object?> Evidence(Document doc, string domain, Func<Document, EvidenceCollection> collect, bool nested = false)
        {
            var c = collect(doc);
            foreach (Dictionary<string, object?> row in c)
                row["_evidence_schema"] = "revit_model_evidence_v1";
            return EnterpriseEvidence.CatalogProjection(EnterpriseEvidence.Evaluate(c, domain, c.Error), nested);
        }

        /// <summary>
        /// Handles three cases. A null, invalid or family document gets an inert handle. The
        /// document already cached on this thread gets its depth raised. Any other document starts
        /// a new cache, which replaces whatever this thread held before.
        /// </summary>
        public static IDisposable BeginBatchScope(
            Document doc,
            Func<bool>? isCancelled = null,
            bool includeSheetViewportAudit = true)
        {
            if (doc is null || !doc.IsValidObject || doc.IsFamilyDocument)
            {
                return new EngineBatchScope(false);
            }

            if (_engineBatchCache is not null && ReferenceEquals(_engineBatchCache.Document, doc))
            {
                _engineBatchCache.Depth++;
                // A nested call replaces the cancellation callback only when it supplies one;
                // otherwise the outer callback stays in force.
                if (isCancelled is not null)
                {
                    _engineBatchCache.IsCancelled = isCancelled;
                }

                // This inner element cache is opened with the batch's current callback and closed
                // at once; the element cache scope created with the batch stays owned by the cache
                // until the depth reaches zero.
                EnterpriseModelReader.BeginElementCache(doc, _engineBatchCache.IsCancelled).Dispose();
            }
            else
            {
                // includeSheetViewportAudit only takes effect here, when the cache is first
                // created; nested calls ignore it.
                var executiveScope = ExecutiveAuditService.BeginBatchScope(doc, includeSheetViewportAudit);
                var elementCacheScope = EnterpriseModelReader.BeginElementCache(doc, isCancelled);
                _engineBatchCache = new EngineBatchCache(doc, executiveScope, elementCacheScope)
                {
                    Depth = 1,
                    IsCancelled = isCancelled
                };
            }

            return new EngineBatchScope(true);
        }

        /// <summary>
        /// Built at type initialization; a failure inside CreateCollectors would surface as a type
        /// initialization error on first use of this class.
        /// </summary>
        private static readonly CollectorRegistry Collectors = CreateCollectors();

        /// <summary>
        /// Returns a fresh array of the registry keys, so callers cannot change the registry
        /// through it.
        /// </summary>
        public static IReadOnlyCollection<string> BoundEngineIds => Collectors.Keys.ToArray();

        /// <summary>
        /// The batch scope makes every engine run during synthesis share the element cache and
        /// memoized results. Synthesize receives a callback into RunSingle, a flag for whether the
        /// document is a valid project document, and the import verification section of the catalog
        /// check. The cast holds because AuditCatalogIntegrity always stores a
        /// Dictionary&lt;string, object?&gt; under that key.
        /// </summary>
        public static Dictionary<string, object?> RunPortfolio(Document doc)
        {
            using (BeginBatchScope(doc))
            {
                return EnterprisePortfolioRules.Synthesize(
                    engineId => RunSingle(doc, engineId),
                    doc is { IsValidObject: true, IsFamilyDocument: false },
                    (Dictionary<string, object?>)AuditCatalogIntegrity()["import_verification"])!;
            }
        }

        /// <summary>
        /// Lists every catalog engine id that has no registry entry. The outcome is binary: with
        /// none missing, status is PASS and the score is 100.0. With, say, two missing, status is
        /// CRITICAL, the score is 0.0 and flagged_count is 2. The total count is fixed at 75
        /// whatever the catalog's actual length.
        /// </summary>
        public static Dictionary<string, object?> AuditCatalogIntegrity()
        {
            var failures = Enterprise75Catalog.Engines()
                .Select(e => EnterpriseEvidence.S(e["engine_id"])).Where(id => !Collectors.ContainsKey(id)).ToList();
            var ok = failures.Count == 0;
            return new()
            {
                ["ok"] = ok,
                ["status"] = ok ? "PASS" : "CRITICAL",
                ["readiness_score"] = ok ? 100.0 : 0.0,
                ["total_count"] = 75,
                ["flagged_count"] = failures.Count,
                ["missing_collector_bindings"] = failures,
                ["catalog_summary"] = Enterprise75Catalog.GetEnterprise75CatalogSummary(),
                ["import_verification"] = new Dictionary<string, object?>{["ok"] = ok,["failures"] = failures,["runtime"] = "native_csharp",["native_collector_count"] = Collectors.Count}
            };
        }

        /// <summary>
        /// A null engine id is treated as an empty string and surrounding spaces are trimmed. The
        /// cache is used only when this thread's batch belongs to the same document.
        /// </summary>
        public static Dictionary<string, object?> RunSingle(Document doc, string engineId)
        {
            var id = (engineId ?? "").Trim();
            var cache = _engineBatchCache is not null && doc is not null && ReferenceEquals(_engineBatchCache.Document, doc)
                ? _engineBatchCache
                : null;
            if (cache is not null && cache.Results.TryGetValue(id, out var cachedResult))
            {
                // Returns a shallow copy, so callers can change top-level keys without altering
                // the cached entry, though nested values stay shared.
                return new Dictionary<string, object?>(cachedResult, StringComparer.Ordinal);
            }

            var engine = Enterprise75Catalog.Engines().FirstOrDefault(e => EnterpriseEvidence.Equal(EnterpriseEvidence.Get(e, "engine_id"), id));
            var meta = Enterprise75Catalog.GetEngineHumanMetadata(id);
            // An id missing from the catalog yields a NOT_FOUND row built from its metadata; this
            // row is not cached, so a repeated request repeats the lookup.
            if (engine is null)
            {
                return new(meta)
                {
                    ["ok"] = false,
                    ["engine_id"] = id,
                    ["score"] = 0.0,
                    ["status"] = "NOT_FOUND",
                    ["finding_count"] = 0,
                    ["element_ids"] = Array.Empty<long>(),
                    ["error"] = "Engine not registered in ENTERPRISE_75_BIM_ENGINE_CATALOG: " + id,
                    ["markdown"] = "# Motor Bulunamadı: `" + id + "`",
                    ["raw_report"] = new Dictionary<string, object?>()
                };
            }

            try
            {
                // A catalog engine with no bound collector throws here, and the catch below turns
                // that into an ERROR row that is cached like any other failure.
                if (!Collectors.TryGetValue(id, out var collector))
                    throw new NotSupportedException("Native collector is not implemented: " + id);

                // An invalid or family document skips the collector but still yields an
                // UNVERIFIABLE payload that passes through normalization.
                var raw = doc is { IsValidObject: true, IsFamilyDocument: false }
                    ? collector(doc)
                    : new Dictionary<string, object?>{["data_status"] = "UNVERIFIABLE", ["missing_inputs"] = new[] { "active_project_document" }};

                var normalized = EnterpriseOrchestrationRules.NormalizeResult(id, raw);
                // Only the normalized form is cached, so later calls in the same batch return
                // exactly what this call returned.
                if (cache is not null)
                {
                    cache.Results[id] = normalized;
                }
                return normalized;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes an ERROR row with score 0.0. The row carries the
                // catalog's wave, domain, standard and remediation flag, plus a markdown summary
                // in Turkish that embeds the exception type and message.
                string message = ex.GetType().Name + ": " + ex.Message;
                var row = new Dictionary<string, object?>(meta);
                row["ok"] = false;
                row["engine_id"] = id;
                row["wave"] = EnterpriseEvidence.Get(engine, "wave", 1);
                row["domain"] = EnterpriseEvidence.Get(engine, "domain", "");
                row["standard"] = EnterpriseEvidence.Get(engine, "standard", "");
                row["supports_remediation"] = EnterpriseEvidence.B(EnterpriseEvidence.Get(engine, "supports_remediation"));
                row["score"] = 0.0;
                row["status"] = "ERROR";
                row["error"] = message;
                row["finding_count"] = 0;
                row["element_ids"] = Array.Empty<long>();
                row["markdown"] = "### " + EnterpriseEvidence.S(meta["title_tr"]) + " (`" + id + "`) — ÇALIŞMA HATASI (ERROR)\n- **Uyumluluk Skoru:** `0.0/100` (`ERROR`)\n- **Standart:** " + EnterpriseEvidence.S(EnterpriseEvidence.Get(engine, "standard", "")) + "\n- **Hata Özeti:** `" + message + "`";
                row["raw_report"] = new Dictionary<string, object?>{["status"] = "ERROR",["error"] = message};
                // Caching the failure means a repeated request within the batch returns the same
                // ERROR row instead of running the failing collector again.
                if (cache is not null)
                {
                    cache.Results[id] = row;
                }
                return row;
            }
        }

        private static CollectorRegistry CreateCollectors()
        {
            // Maps each engine id, compared ordinally, to a delegate that takes the document. Some
            // entries wrap older services with Adapt, some pass an evidence collector to Evidence
            // with a domain name and an optional nested flag, and the rest call a collector
            // directly. The index initializer uses the dictionary's indexer, so a duplicated key
            // would silently keep only the later delegate. The catalog engine entry ignores the
            // document and returns the catalog integrity check.
            return new Dictionary<string, Func<Document, Dictionary<string, object?>>>(StringComparer.Ordinal)
            {
                ["remediation_planner"]=d=>Adapt(DocumentRemediationService.Prepare(d,d.ActiveView).Plan),
                ["sheet_viewport_audit"]=d=>Adapt(ExecutiveAuditService.AuditSheetsAndViewports(d)),
                ["room_finish_analytics"]=d=>Adapt(ExecutiveAuditService.AuditDocumentRoomAnalytics(d)),
                ["wall_coordination_audit"]=d=>Adapt(ExecutiveAuditService.AuditDocumentWallCoordination(d)),
                ["executive_report"]=d=>Adapt(ExecutiveAuditService.CollectExecutiveAuditBundle(d,null,"standard_qa")),
                ["template_compliance"]=EnterpriseCollectors.AuditNaming,["parameter_matrix_audit"]=EnterpriseCollectors.AuditParameterCompleteness,
                ["link_coordination_audit"]=d=>Evidence(d,"link_coordination",EnterpriseCollectors.CollectLinks),
                ["shared_parameter_guid_governance"]=d=>Evidence(d,"shared_parameter",EnterpriseCollectors.CollectSharedParameters),
                ["beps_iso19650_cde_naming_audit"]=d=>Evidence(d,"iso19650_cde",EnterpriseCollectors.CollectIso19650),
                ["boq_cost_code_reconciliation_audit"]=d=>Evidence(d,"boq_reconciliation",EnterpriseCollectors.CollectBoq),
                ["commissioning_cx_ist_handover_audit"]=d=>Evidence(d,"commissioning_cx",EnterpriseCollectors.CollectCommissioning,true),
                ["titleblock_sheet_margin_audit"]=d=>Evidence(d,"sheet_titleblock",EnterpriseCollectors.CollectTitleblockSheets),
                ["ifc_cobie_export_readiness"]=d=>Evidence(d,"cobie_completeness",EnterpriseCollectors.CollectCobie),
                ["fm_asset_barcode_preventive_maintenance_audit"]=d=>Evidence(d,"fm_handover",EnterpriseCollectors.CollectFmHandover,true),
                ["keynote_specification_audit"]=d=>Evidence(d,"spec_keynote",EnterpriseCollectors.CollectKeynotes),
                ["medical_gas_piping_zone_valve_audit"]=d=>Evidence(d,"medical_gas",EnterpriseCollectors.CollectMedicalGas,true),
                ["seismic_bracing_nonstructural_audit"]=d=>Evidence(d,"seismic_bracing",EnterpriseCollectors.CollectSeismic,true),
                ["radiant_hydronic_loop_manifold_audit"]=d=>Evidence(d,"radiant_hydronic",EnterpriseCollectors.CollectRadiant,true),
                ["lightning_protection_earthing_lps_audit"]=d=>Evidence(d,"lightning_protection",EnterpriseCollectors.CollectLightningProtection,true),
                ["cleanroom_pressure_cascade_airlock_audit"]=d=>Evidence(d,"cleanroom_cascade",EnterpriseCollectors.CollectCleanrooms,true),
                ["wet_area_plumbing_slope_audit"]=d=>Evidence(d,"wet_area_plumbing",EnterpriseCollectors.CollectWetAreas),
                ["energy_daylight_glazing_audit"]=d=>Evidence(d,"daylight_glazing",EnterpriseCollectors.CollectDaylight),
                ["embodied_carbon_lca_calculator"]=d=>Evidence(d,"embodied_carbon",EnterpriseCollectors.CollectEmbodiedCarbon),
                ["rebar_concrete_cover_congestion_audit"]=d=>Evidence(d,"rebar_congestion",EnterpriseCollectors.CollectRebar),
                ["accessibility_ada_clearance_audit"]=d=>Evidence(d,"accessibility_ada",EnterpriseCollectors.CollectAccessibility),
                ["view_filter_graphic_override_audit"]=d=>Evidence(d,"view_filter",EnterpriseCollectors.CollectViewOverrides),
                ["group_assembly_hygiene_audit"]=d=>Evidence(d,"group_assembly",EnterpriseCollectors.CollectGroups),
                ["parking_vehicular_circulation_audit"]=d=>Evidence(d,"parking_circulation",EnterpriseCollectors.CollectParking),
                ["roof_drainage_parapet_audit"]=d=>Evidence(d,"roof_drainage",EnterpriseCollectors.CollectRoofs),
                ["elevator_shaft_core_coordination_audit"]=d=>Evidence(d,"elevator_shaft",EnterpriseCollectors.CollectShafts),
                ["room_acoustics_rt60_sabine_audit"]=d=>Evidence(d,"room_acoustics",EnterpriseCollectors.CollectRoomAcoustics),
                ["modular_prefab_volumetric_split_audit"]=d=>Evidence(d,"modular_prefab",EnterpriseCollectors.CollectPrefab,true),
                ["electrical_panel_circuit_load_audit"]=EnterpriseCollectors.AuditElectricalPanels,
                ["penetration_clearance_audit"]=d=>PenetrationClearanceRules.Summarize(PenetrationAuditService.Collect(d),100,150,0.75),
                ["annotation_collision_audit"]=d=>EnterpriseCollectors.AuditAnnotations(d),["datum_alignment_audit"]=EnterpriseCollectors.AuditDatumAlignment,
                ["site_coordinate_survey_audit"]=EnterpriseCollectors.AuditSiteCoordinates,
                ["offline_qc_rules"]=d=>AiQcCheckerService.RunSourceDocumentQc(d),
                ["floor_ceiling_plenum_audit"]=EnterpriseCollectors.AuditFloorCeilingPlenum,["structural_framing_column_audit"]=EnterpriseCollectors.AuditStructuralFraming,
                ["door_window_opening_audit"]=EnterpriseCollectors.AuditDoorWindowOpenings,["stair_railing_compliance_audit"]=EnterpriseCollectors.AuditVerticalCirculation,
                ["curtain_wall_grid_audit"]=EnterpriseCollectors.AuditCurtainWalls,["workset_governance_audit"]=EnterpriseCollectors.AuditWorksetGovernance,
                ["family_performance_audit"]=EnterpriseCollectors.AuditFamilyPerformance,["schedule_governance_audit"]=EnterpriseCollectors.AuditScheduleGovernance,
                ["room_sync_planner"]=EnterpriseCollectors.AuditRoomParameterSync,["spatial_3d_readiness"]=EnterpriseCollectors.AuditSpatial3DReadiness,
                ["material_governance"]=EnterpriseCollectors.AuditMaterialGovernance,["master_bim_coordinator"]=EnterpriseCollectors.AuditMasterBimCoordination,
                ["qto_variance_audit"]=EnterpriseCollectors.AuditQtoVariance,["category_visibility_audit"]=EnterpriseCollectors.AuditCategoryVisibility,
                ["view_crop_scale_audit"]=EnterpriseCollectors.AuditViewCropScale,["scope_box_section_box_audit"]=EnterpriseCollectors.AuditScopeBoxes,
                ["wall_elevation_planner"]=EnterpriseCollectors.AuditWallElevations,["typography_audit"]=EnterpriseCollectors.AuditTypography,
                ["dimension_chain_audit"]=EnterpriseCollectors.AuditDimensionChains,["warning_clustering_root_cause"]=EnterpriseCollectors.AuditWarningRootcause,
                ["fire_egress_travel_audit"]=EnterpriseCollectors.AuditFireEgress,["fire_damper_smoke_compartment_audit"]=EnterpriseCollectors.AuditFireCompartments,
                ["facade_curtain_anchor_wind_load_audit"]=EnterpriseCollectors.AuditFacadeWind,["subregion_toposolid_grading_audit"]=EnterpriseCollectors.AuditSiteEarthwork,
                ["audit_snapshot_diff"]=EnterpriseCollectors.AuditSnapshotDiff,["phase_demolition_audit"]=EnterpriseCollectors.AuditPhases,
                ["cad_import_dwg_hygiene_audit"]=EnterpriseCollectors.AuditCadImports,["design_option_governance_audit"]=EnterpriseCollectors.AuditDesignOptions,
                ["revision_cloud_issuance_audit"]=EnterpriseCollectors.AuditRevisionClouds,["transmittal_readiness_audit"]=EnterpriseCollectors.AuditTransmittal,
                ["mep_system_connectivity_audit"]=EnterpriseCollectors.AuditMepConnectivity,["acoustic_thermal_envelope_audit"]=EnterpriseCollectors.AuditAcousticThermal,
                ["bep_compliance_scorecard_generator"]=EnterpriseCollectors.AuditBepScorecard,
                ["enterprise_55_engine_registry"]=EnterpriseCollectors.AuditWave9To12,
                ["clash_avoidance_spatial_index"]=EnterpriseCollectors.AuditSpatialClashes,["enterprise_75_engine_catalog"]=_=>AuditCatalogIntegrity()
            };
        }
    }
}
