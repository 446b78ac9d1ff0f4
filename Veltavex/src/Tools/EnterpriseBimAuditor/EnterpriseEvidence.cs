/*
 * Checks building-model records against per-engine tables of evidence rules and turns the outcome
 * into report dictionaries. Evaluate looks up an engine's rules in Rules and skips any rule whose
 * filter rejects a record. When a field a rule needs is absent or a placeholder, it records a data
 * gap; otherwise it runs the rule's predicate and adds a FAIL finding when that returns false.
 * From these counts it derives a data status, an overall status and a readiness score.
 * CatalogProjection takes such a report and adds engine-specific totals, alias score keys, a
 * grade, id lists and a short markdown summary, while Get, B, S, N, Or, And and Equal give the
 * rule lambdas loose, mixed-type comparisons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor;

/// <summary>
/// Holds no per-call state: the two static tables are built once and only read by the code here, so
/// Evaluate and CatalogProjection can run for any engine in any order.
/// </summary>
public static class EnterpriseEvidence
{
    /// <summary>
    /// Text values that IsMissing treats as absent, so a parameter holding "N/A", " TBD " or "--"
    /// counts as missing rather than as real evidence. Entries must be stored lowercase and without
    /// surrounding spaces, because the set compares ordinally and IsMissing trims and lowercases
    /// before looking up. "0" is listed, so a text zero is missing while a numeric 0 is present.
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.Ordinal)
    {
        "", "-", "--", "---", ".", "?", "??", "0", "n/a", "na", "n.a.", "none", "null",
        "nil", "tbd", "tbc", "tba", "to be determined", "to be confirmed",
        "xxx", "xx", "x", "unknown", "default", "author", "checker", "designer",
        "approver", "issue date", "sheet name", "unnamed", "belirtilmemis", "belirtilmemiş", "yok",
    };

    /// <summary>
    /// Maps each engine name to its rules. A rule has a code, the field names it needs, a predicate
    /// that returns true when the record passes, a message and a severity, and some rules also have
    /// a filter, often on record_kind. Evaluate runs a predicate only after every listed field is
    /// present, so N on those fields never meets null. A listed field is required even when the
    /// predicate ignores it, as exterior_wall is. Fields read only by a filter are not pre-checked,
    /// so the self-closing filter guards host_fire_rating_min with IsMissing. "is true" rules pass
    /// only on a boxed bool true; text "true" or 1 fails.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, EvidenceRule[]> Rules = new Dictionary<string, EvidenceRule[]>(StringComparer.Ordinal)
    {["constructability_access"]=new EvidenceRule[]{new EvidenceRule("insufficient_clear_width_mm", new string[]{"clear_width_mm"}, r=>N(Get(r,"clear_width_mm"))>=900.0, "clear_width_mm must be >= 900.0.", "warning"),new EvidenceRule("excessive_threshold_mm", new string[]{"threshold_mm"}, r=>N(Get(r,"threshold_mm"))<=15.0, "threshold_mm must be <= 15.0.", "warning"),new EvidenceRule("insufficient_pull_latch_clearance_mm", new string[]{"pull_latch_clearance_mm"}, r=>N(Get(r,"pull_latch_clearance_mm"))>=600.0, "pull_latch_clearance_mm must be >= 600.0.", "warning"),new EvidenceRule("excessive_solid_obstruction_count", new string[]{"solid_obstruction_count"}, r=>N(Get(r,"solid_obstruction_count"))<=0.0, "solid_obstruction_count must be <= 0.", "warning")},
                ["equipment_maintenance"]=new EvidenceRule[]{new EvidenceRule("maintenance_obstruction", new[]{"required_clearance_mm","obstruction_count"}, r=>B(Equal(Get(r,"obstruction_count"),0)), "Required maintenance envelope is obstructed.", "warning"),new EvidenceRule("excessive_solid_clash_count", new string[]{"solid_clash_count"}, r=>N(Get(r,"solid_clash_count"))<=0.0, "solid_clash_count must be <= 0.", "warning")},
                ["acoustic_flanking"]=new EvidenceRule[]{new EvidenceRule("insufficient_sound_reduction", new[]{"sound_reduction_index_db","required_sound_reduction_db"}, r=>B(N(Get(r,"sound_reduction_index_db"))>=N(Get(r,"required_sound_reduction_db"))), "Sound reduction is below the model requirement.", "warning"),new EvidenceRule("excessive_unsealed_insert_count", new string[]{"unsealed_insert_count"}, r=>N(Get(r,"unsealed_insert_count"))<=0.0, "unsealed_insert_count must be <= 0.", "warning"),new EvidenceRule("unverified_flanking_isolation_verified", new string[]{"flanking_isolation_verified"}, r=>Get(r,"flanking_isolation_verified") is true, "Model verification flag is false: flanking_isolation_verified", "warning")},
                ["facade_wind_load"]=new EvidenceRule[]{new EvidenceRule("excessive_wind_deflection", new[]{"deflection_mm","span_mm"}, r=>B(N(Get(r,"deflection_mm"))<=N(N(Get(r,"span_mm"))/N(175.0))), "Measured/calculated deflection exceeds the span/175 profile limit.", "warning"),new EvidenceRule("excessive_utilization_ratio", new string[]{"utilization_ratio"}, r=>N(Get(r,"utilization_ratio"))<=1.0, "utilization_ratio must be <= 1.0.", "warning"),new EvidenceRule("excessive_slab_edge_gap_mm", new string[]{"slab_edge_gap_mm"}, r=>N(Get(r,"slab_edge_gap_mm"))<=150.0, "slab_edge_gap_mm must be <= 150.0.", "warning"),new EvidenceRule("unverified_firestop_verified", new string[]{"firestop_verified"}, r=>Get(r,"firestop_verified") is true, "Model verification flag is false: firestop_verified", "warning")},
                ["thermal_bridge"]=new EvidenceRule[]{new EvidenceRule("excessive_u_value", new[]{"u_value_w_m2k","design_u_limit_w_m2k"}, r=>B(N(Get(r,"u_value_w_m2k"))<=N(Get(r,"design_u_limit_w_m2k"))), "Layer conduction exceeds the specified U-value.", "warning"),new EvidenceRule("excessive_linear_thermal_transmittance", new[]{"linear_thermal_transmittance_w_mk","linear_thermal_transmittance_limit_w_mk"}, r=>B(N(Get(r,"linear_thermal_transmittance_w_mk"))<=N(Get(r,"linear_thermal_transmittance_limit_w_mk"))), "Thermal bridge transmittance exceeds the model requirement.", "warning")},
                ["daylight_glazing"]=new EvidenceRule[]{new EvidenceRule("excessive_wwr", new string[]{"wall_area_m2","glazing_area_m2","exterior_wall"}, r=>B(And(()=>N(Get(r,"wall_area_m2"))>0, ()=>N(N(Get(r,"glazing_area_m2"))/N(Get(r,"wall_area_m2")))<=N(0.4))), "Facade glazing exceeds the profile WWR limit.", "warning",r=>Equal(Get(r,"record_kind"),"facade")),new EvidenceRule("excessive_shgc", new string[]{"shgc"}, r=>N(Get(r,"shgc"))<=0.35, "shgc must be <= 0.35.", "warning",r=>B(And(()=>Equal(Get(r,"record_kind"),"facade"), ()=>!B(Get(r,"no_glazing"))))),new EvidenceRule("insufficient_daylight_glazing", new[]{"floor_area_m2","glazing_area_m2"}, r=>B(And(()=>N(Get(r,"floor_area_m2"))>0, ()=>N(N(Get(r,"glazing_area_m2"))/N(Get(r,"floor_area_m2")))>=N(0.08))), "Room glazing/floor area is below the profile daylight proxy limit.", "warning",r=>Equal(Get(r,"record_kind"),"room"))},
                ["structural_load_path"]=new EvidenceRule[]{new EvidenceRule("insufficient_support_count", new string[]{"support_count"}, r=>N(Get(r,"support_count"))>=1.0, "support_count must be >= 1.", "warning")},
                ["site_earthwork"]=new EvidenceRule[]{new EvidenceRule("insufficient_cut_m3", new string[]{"cut_m3"}, r=>N(Get(r,"cut_m3"))>=0.0, "cut_m3 must be >= 0.0.", "warning"),new EvidenceRule("insufficient_fill_m3", new string[]{"fill_m3"}, r=>N(Get(r,"fill_m3"))>=0.0, "fill_m3 must be >= 0.0.", "warning"),new EvidenceRule("insufficient_thickness_mm", new string[]{"thickness_mm"}, r=>N(Get(r,"thickness_mm"))>=0.0, "thickness_mm must be >= 0.0.", "warning"),new EvidenceRule("excessive_max_slope_pct", new string[]{"max_slope_pct"}, r=>N(Get(r,"max_slope_pct"))<=33.33, "max_slope_pct must be <= 33.33.", "warning"),new EvidenceRule("missing_project_base_point_mm", new string[]{"project_base_point_mm"}, r=>B(Get(r,"project_base_point_mm")), "Required value is empty: project_base_point_mm", "warning"),new EvidenceRule("missing_survey_point_mm", new string[]{"survey_point_mm"}, r=>B(Get(r,"survey_point_mm")), "Required value is empty: survey_point_mm", "warning"),new EvidenceRule("insufficient_true_north_degrees", new string[]{"true_north_degrees"}, r=>N(Get(r,"true_north_degrees"))>=-360.0, "true_north_degrees must be >= -360.0.", "warning")},
                ["link_coordination"]=new EvidenceRule[]{new EvidenceRule("unverified_is_loaded", new string[]{"is_loaded"}, r=>Get(r,"is_loaded") is true, "Model verification flag is false: is_loaded", "warning"),new EvidenceRule("unverified_is_pinned", new string[]{"is_pinned"}, r=>Get(r,"is_pinned") is true, "Model verification flag is false: is_pinned", "warning"),new EvidenceRule("unverified_transform_readable", new string[]{"transform_readable"}, r=>Get(r,"transform_readable") is true, "Model verification flag is false: transform_readable", "warning"),new EvidenceRule("mirrored_link", new string[]{"has_reflection"}, r=>B(!B(Get(r,"has_reflection"))), "Link transform is mirrored.", "warning"),new EvidenceRule("non_conformal_link", new string[]{"has_non_conformal_transform"}, r=>B(!B(Get(r,"has_non_conformal_transform"))), "Link transform is non-conformal.", "warning"),new EvidenceRule("nested_link", new string[]{"is_nested_link"}, r=>B(!B(Get(r,"is_nested_link"))), "Nested link requires coordination review.", "warning")},
                ["rebar_congestion"]=new EvidenceRule[]{new EvidenceRule("insufficient_cover", new[]{"clear_cover_mm","required_cover_mm"}, r=>B(N(Get(r,"clear_cover_mm"))>=N(Get(r,"required_cover_mm"))), "Actual minimum exposed-face cover is below the model requirement.", "warning"),new EvidenceRule("excessive_rebar_volume_ratio", new string[]{"rebar_volume_ratio"}, r=>N(Get(r,"rebar_volume_ratio"))<=0.06, "rebar_volume_ratio must be <= 0.06.", "warning"),new EvidenceRule("insufficient_min_bar_spacing_mm", new string[]{"min_bar_spacing_mm"}, r=>N(Get(r,"min_bar_spacing_mm"))>=25.0, "min_bar_spacing_mm must be >= 25.0.", "warning",r=>B(!Equal(Get(r,"rebar_count"),0)))},
                ["sanitary_vent_slope"]=new EvidenceRule[]{new EvidenceRule("missing_system_classification", new string[]{"system_classification"}, r=>B(Get(r,"system_classification")), "Required value is empty: system_classification", "warning"),new EvidenceRule("insufficient_slope_pct", new string[]{"slope_pct"}, r=>N(Get(r,"slope_pct"))>=1.0, "slope_pct must be >= 1.0.", "warning",r=>B(And(()=>Equal(Get(r,"record_kind"),"pipe"), ()=>!Equal(Get(r,"system_classification"),"Vent")))),new EvidenceRule("excessive_slope_pct", new string[]{"slope_pct"}, r=>N(Get(r,"slope_pct"))<=5.0, "slope_pct must be <= 5.0.", "warning",r=>B(And(()=>Equal(Get(r,"record_kind"),"pipe"), ()=>!Equal(Get(r,"system_classification"),"Vent")))),new EvidenceRule("unverified_vent_connected", new string[]{"vent_connected"}, r=>Get(r,"vent_connected") is true, "Model verification flag is false: vent_connected", "warning",r=>B(And(()=>Equal(Get(r,"record_kind"),"pipe"), ()=>!Equal(Get(r,"system_classification"),"Vent")))),new EvidenceRule("insufficient_diameter_mm", new string[]{"diameter_mm"}, r=>N(Get(r,"diameter_mm"))>=0.0, "diameter_mm must be >= 0.0.", "warning")},
                ["mep_system_balance"]=new EvidenceRule[]{new EvidenceRule("system_flow_imbalance", new[]{"actual_flow_lps","design_flow_lps"}, r=>B(And(()=>N(Get(r,"design_flow_lps"))>0,()=>N(N(Math.Abs(N(Get(r,"actual_flow_lps"))-N(Get(r,"design_flow_lps"))))/N(Get(r,"design_flow_lps")))<=N(0.1))), "Measured system terminal flow differs from design by more than 10%.", "warning"),new EvidenceRule("excessive_disconnected_connector_count", new string[]{"disconnected_connector_count"}, r=>N(Get(r,"disconnected_connector_count"))<=0.0, "disconnected_connector_count must be <= 0.", "warning")},
                ["mep_insulation"]=new EvidenceRule[]{new EvidenceRule("missing_insulation", new[]{"insulation_required","insulation_count"}, r=>B(Or(()=>!B(Get(r,"insulation_required")),()=>N(Get(r,"insulation_count"))>0)), "Element requiring insulation has no native insulation element.", "warning"),new EvidenceRule("insulation_thickness", new[]{"insulation_thickness_mm","required_thickness_mm"}, r=>B(N(Get(r,"insulation_thickness_mm"))>=N(Get(r,"required_thickness_mm"))), "Actual insulation thickness is below the model requirement.", "warning",r=>B(Get(r,"insulation_required") is not bool b || b))},
                ["cleanroom_cascade"]=new EvidenceRule[]{new EvidenceRule("missing_iso_class", new string[]{"iso_class"}, r=>B(Get(r,"iso_class")), "Required value is empty: iso_class", "warning",r=>Equal(Get(r,"record_kind"),"room")),new EvidenceRule("missing_terminal_hepa", new string[]{"hepa_filter_grade"}, r=>B(new[]{"H13","H14","U15"}.Any(value=>Equal(Get(r,"hepa_filter_grade"),value))), "Declared ISO 5-7 room requires verified terminal HEPA grade.", "warning",r=>B(And(()=>Equal(Get(r,"record_kind"),"room"),()=>new[]{"ISO_5","ISO_6","ISO_7"}.Any(value=>Equal(S(Or(()=>Get(r,"iso_class"),()=>"")).ToUpperInvariant().Replace(" ","_"),value))))),new EvidenceRule("insufficient_ach", new[]{"supply_ach","required_ach"}, r=>B(N(Get(r,"supply_ach"))>=N(Get(r,"required_ach"))), "Measured terminal flow/volume ACH is below required ACH.", "warning",r=>Equal(Get(r,"record_kind"),"room")),new EvidenceRule("pressure_direction", new[]{"pressure_pa","containment_mode"}, r=>B(Or(()=>And(()=>Equal(S(Get(r,"containment_mode")).ToUpperInvariant(),"POSITIVE"),()=>N(Get(r,"pressure_pa"))>=N(10)),()=>And(()=>Equal(S(Get(r,"containment_mode")).ToUpperInvariant(),"NEGATIVE"),()=>N(Get(r,"pressure_pa"))<=N(-N(10))))), "Room pressure is inconsistent with its declared containment mode.", "warning",r=>Equal(Get(r,"record_kind"),"room")),new EvidenceRule("insufficient_delta_p_pa", new string[]{"delta_p_pa"}, r=>N(Get(r,"delta_p_pa"))>=10.0, "delta_p_pa must be >= 10.0.", "warning",r=>Equal(Get(r,"record_kind"),"transfer")),new EvidenceRule("unverified_has_interlock", new string[]{"has_interlock"}, r=>Get(r,"has_interlock") is true, "Model verification flag is false: has_interlock", "warning",r=>Equal(Get(r,"record_kind"),"transfer"))},
                ["wet_area_plumbing"]=new EvidenceRule[]{new EvidenceRule("insufficient_slope_pct", new string[]{"slope_pct"}, r=>N(Get(r,"slope_pct"))>=1.0, "slope_pct must be >= 1.0.", "warning",r=>B(And(()=>Equal(Get(r,"record_kind"),"pipe"), ()=>!Equal(Get(r,"system_classification"),"Vent")))),new EvidenceRule("excessive_slope_pct", new string[]{"slope_pct"}, r=>N(Get(r,"slope_pct"))<=5.0, "slope_pct must be <= 5.0.", "warning",r=>B(And(()=>Equal(Get(r,"record_kind"),"pipe"), ()=>!Equal(Get(r,"system_classification"),"Vent")))),new EvidenceRule("unverified_vent_connected", new string[]{"vent_connected"}, r=>Get(r,"vent_connected") is true, "Model verification flag is false: vent_connected", "warning",r=>B(And(()=>Equal(Get(r,"record_kind"),"pipe"), ()=>!Equal(Get(r,"system_classification"),"Vent")))),new EvidenceRule("unverified_is_wet_area", new string[]{"is_wet_area"}, r=>Get(r,"is_wet_area") is true, "Model verification flag is false: is_wet_area", "warning",r=>Equal(Get(r,"record_kind"),"wet_room")),new EvidenceRule("insufficient_floor_drain_count", new string[]{"floor_drain_count"}, r=>N(Get(r,"floor_drain_count"))>=1.0, "floor_drain_count must be >= 1.", "warning",r=>Equal(Get(r,"record_kind"),"wet_room")),new EvidenceRule("excessive_unvented_fixture_count", new string[]{"unvented_fixture_count"}, r=>N(Get(r,"unvented_fixture_count"))<=0.0, "unvented_fixture_count must be <= 0.", "warning",r=>Equal(Get(r,"record_kind"),"wet_room")),new EvidenceRule("insufficient_threshold_drop_mm", new string[]{"threshold_drop_mm"}, r=>N(Get(r,"threshold_drop_mm"))>=15.0, "threshold_drop_mm must be >= 15.0.", "warning",r=>Equal(Get(r,"record_kind"),"wet_room")),new EvidenceRule("unverified_has_waterproofing", new string[]{"has_waterproofing"}, r=>Get(r,"has_waterproofing") is true, "Model verification flag is false: has_waterproofing", "warning",r=>Equal(Get(r,"record_kind"),"wet_room"))},
                ["sheet_titleblock"]=new EvidenceRule[]{new EvidenceRule("titleblock_count", new string[]{"titleblock_count"}, r=>B(Equal(Get(r,"titleblock_count"),1)), "Sheet must have exactly one title block.", "warning"),new EvidenceRule("insufficient_width_mm", new string[]{"width_mm"}, r=>N(Get(r,"width_mm"))>=1.0, "width_mm must be >= 1.0.", "warning"),new EvidenceRule("insufficient_height_mm", new string[]{"height_mm"}, r=>N(Get(r,"height_mm"))>=1.0, "height_mm must be >= 1.0.", "warning"),new EvidenceRule("missing_drawn_by", new string[]{"drawn_by"}, r=>B(Get(r,"drawn_by")), "Required value is empty: drawn_by", "warning"),new EvidenceRule("missing_checked_by", new string[]{"checked_by"}, r=>B(Get(r,"checked_by")), "Required value is empty: checked_by", "warning"),new EvidenceRule("excessive_viewport_overflow_count", new string[]{"viewport_overflow_count"}, r=>N(Get(r,"viewport_overflow_count"))<=0.0, "viewport_overflow_count must be <= 0.", "warning"),new EvidenceRule("missing_revision_ids", new string[]{"revision_ids"}, r=>B(Get(r,"revision_ids")), "Required value is empty: revision_ids", "warning")},
                ["cobie_completeness"]=new EvidenceRule[]{new EvidenceRule("missing_cobie_type_name", new string[]{"cobie_type_name"}, r=>B(Get(r,"cobie_type_name")), "Required value is empty: cobie_type_name", "warning"),new EvidenceRule("missing_cobie_space_name", new string[]{"cobie_space_name"}, r=>B(Get(r,"cobie_space_name")), "Required value is empty: cobie_space_name", "warning"),new EvidenceRule("missing_manufacturer", new string[]{"manufacturer"}, r=>B(Get(r,"manufacturer")), "Required value is empty: manufacturer", "warning"),new EvidenceRule("missing_serial_number", new string[]{"serial_number"}, r=>B(Get(r,"serial_number")), "Required value is empty: serial_number", "warning"),new EvidenceRule("missing_asset_identifier", new string[]{"asset_identifier"}, r=>B(Get(r,"asset_identifier")), "Required value is empty: asset_identifier", "warning"),new EvidenceRule("missing_classification", new string[]{"classification"}, r=>B(Get(r,"classification")), "Required value is empty: classification", "warning")},
                ["fm_handover"]=new EvidenceRule[]{new EvidenceRule("missing_asset_identifier", new string[]{"asset_identifier"}, r=>B(Get(r,"asset_identifier")), "Required value is empty: asset_identifier", "warning"),new EvidenceRule("missing_manufacturer", new string[]{"manufacturer"}, r=>B(Get(r,"manufacturer")), "Required value is empty: manufacturer", "warning"),new EvidenceRule("missing_model_number", new string[]{"model_number"}, r=>B(Get(r,"model_number")), "Required value is empty: model_number", "warning"),new EvidenceRule("missing_serial_number", new string[]{"serial_number"}, r=>B(Get(r,"serial_number")), "Required value is empty: serial_number", "warning"),new EvidenceRule("missing_pm_frequency", new string[]{"pm_frequency"}, r=>B(Get(r,"pm_frequency")), "Required value is empty: pm_frequency", "warning"),new EvidenceRule("missing_pm_job_plan", new string[]{"pm_job_plan"}, r=>B(Get(r,"pm_job_plan")), "Required value is empty: pm_job_plan", "warning"),new EvidenceRule("missing_om_manual_url", new string[]{"om_manual_url"}, r=>B(Get(r,"om_manual_url")), "Required value is empty: om_manual_url", "warning")},
                ["embodied_carbon"]=new EvidenceRule[]{new EvidenceRule("insufficient_material_volume_m3", new string[]{"material_volume_m3"}, r=>N(Get(r,"material_volume_m3"))>=0.0, "material_volume_m3 must be >= 0.", "warning"),new EvidenceRule("insufficient_gwp_kgco2e_per_m3", new string[]{"gwp_kgco2e_per_m3"}, r=>N(Get(r,"gwp_kgco2e_per_m3"))>=0.0, "gwp_kgco2e_per_m3 must be >= 0.", "warning")},
                ["clash_trend"]=new EvidenceRule[]{new EvidenceRule("unverified_has_previous_baseline", new string[]{"has_previous_baseline"}, r=>Get(r,"has_previous_baseline") is true, "Model verification flag is false: has_previous_baseline", "warning"),new EvidenceRule("excessive_new_clash_count", new string[]{"new_clash_count"}, r=>N(Get(r,"new_clash_count"))<=0.0, "new_clash_count must be <= 0.", "warning")},
                ["spec_keynote"]=new EvidenceRule[]{new EvidenceRule("missing_keynote", new string[]{"keynote"}, r=>B(Get(r,"keynote")), "Required value is empty: keynote", "warning"),new EvidenceRule("unverified_keynote_exists", new string[]{"keynote_exists"}, r=>Get(r,"keynote_exists") is true, "Model verification flag is false: keynote_exists", "warning"),new EvidenceRule("missing_specification_section", new string[]{"specification_section"}, r=>B(Get(r,"specification_section")), "Required value is empty: specification_section", "warning")},
                ["fire_compartment"]=new EvidenceRule[]{new EvidenceRule("insufficient_fire_rating_min", new string[]{"fire_rating_min"}, r=>N(Get(r,"fire_rating_min"))>=1.0, "fire_rating_min must be >= 1.", "warning"),new EvidenceRule("excessive_undampered_penetration_count", new string[]{"undampered_penetration_count"}, r=>N(Get(r,"undampered_penetration_count"))<=0.0, "undampered_penetration_count must be <= 0.", "warning"),new EvidenceRule("excessive_underrated_damper_count", new string[]{"underrated_damper_count"}, r=>N(Get(r,"underrated_damper_count"))<=0.0, "underrated_damper_count must be <= 0.", "warning")},
                ["door_hardware"]=new EvidenceRule[]{new EvidenceRule("missing_hardware_set", new string[]{"hardware_set"}, r=>B(Get(r,"hardware_set")), "Required value is empty: hardware_set", "warning"),new EvidenceRule("fire_door_rating", new string[]{"fire_rating_min","host_fire_rating_min"}, r=>B(Or(()=>N(Get(r,"host_fire_rating_min"))<=N(0), ()=>N(Get(r,"fire_rating_min"))>=N(N(Get(r,"host_fire_rating_min"))*N(0.75)))), "Door fire rating is below the fire-wall profile requirement.", "warning"),new EvidenceRule("unverified_self_closing", new string[]{"self_closing"}, r=>Get(r,"self_closing") is true, "Model verification flag is false: self_closing", "warning", r=>B(Or(()=>IsMissing(Get(r,"host_fire_rating_min")), ()=>N(Get(r,"host_fire_rating_min"))>N(0)))),new EvidenceRule("panic_hardware", new string[]{"panic_required","panic_hardware"}, r=>B(Or(()=>!B(Get(r,"panic_required")), ()=>Get(r,"panic_hardware"))), "Required panic hardware is absent.", "warning")},
                ["room_data_sheet"]=new EvidenceRule[]{new EvidenceRule("missing_number", new string[]{"number"}, r=>B(Get(r,"number")), "Required value is empty: number", "warning"),new EvidenceRule("missing_department", new string[]{"department"}, r=>B(Get(r,"department")), "Required value is empty: department", "warning"),new EvidenceRule("missing_floor_finish", new string[]{"floor_finish"}, r=>B(Get(r,"floor_finish")), "Required value is empty: floor_finish", "warning"),new EvidenceRule("missing_wall_finish", new string[]{"wall_finish"}, r=>B(Get(r,"wall_finish")), "Required value is empty: wall_finish", "warning"),new EvidenceRule("missing_ceiling_finish", new string[]{"ceiling_finish"}, r=>B(Get(r,"ceiling_finish")), "Required value is empty: ceiling_finish", "warning"),new EvidenceRule("insufficient_area_m2", new string[]{"area_m2"}, r=>N(Get(r,"area_m2"))>=0.01, "area_m2 must be >= 0.01.", "warning")},
                ["clash_avoidance"]=new EvidenceRule[]{new EvidenceRule("excessive_solid_clash_count", new string[]{"solid_clash_count"}, r=>N(Get(r,"solid_clash_count"))<=0.0, "solid_clash_count must be <= 0.", "warning")},
                ["accessibility_ada"]=new EvidenceRule[]{new EvidenceRule("door_clear_width", new string[]{"clear_width_mm"}, r=>B(N(Get(r,"clear_width_mm"))>=N(813.0)), "Actual net clear door width is below the accessibility profile limit.", "warning",r=>Equal(Get(r,"record_kind"),"door")),new EvidenceRule("excessive_threshold_mm", new string[]{"threshold_mm"}, r=>N(Get(r,"threshold_mm"))<=12.7, "threshold_mm must be <= 12.7.", "warning",r=>Equal(Get(r,"record_kind"),"door")),new EvidenceRule("insufficient_pull_latch_clearance_mm", new string[]{"pull_latch_clearance_mm"}, r=>N(Get(r,"pull_latch_clearance_mm"))>=600.0, "pull_latch_clearance_mm must be >= 600.0.", "warning",r=>Equal(Get(r,"record_kind"),"door")),new EvidenceRule("insufficient_turning_circle_mm", new string[]{"turning_circle_mm"}, r=>N(Get(r,"turning_circle_mm"))>=1524.0, "turning_circle_mm must be >= 1524.0.", "warning",r=>Equal(Get(r,"record_kind"),"room")),new EvidenceRule("insufficient_area_m2", new string[]{"area_m2"}, r=>N(Get(r,"area_m2"))>=0.01, "area_m2 must be >= 0.01.", "warning",r=>Equal(Get(r,"record_kind"),"room"))},
                ["view_filter"]=new EvidenceRule[]{new EvidenceRule("excessive_ad_hoc_override_count", new string[]{"ad_hoc_override_count"}, r=>N(Get(r,"ad_hoc_override_count"))<=0.0, "ad_hoc_override_count must be <= 0.", "warning"),new EvidenceRule("excessive_disabled_filter_count", new string[]{"disabled_filter_count"}, r=>N(Get(r,"disabled_filter_count"))<=0.0, "disabled_filter_count must be <= 0.", "warning")},
                ["group_assembly"]=new EvidenceRule[]{new EvidenceRule("insufficient_member_count", new string[]{"member_count"}, r=>N(Get(r,"member_count"))>=1.0, "member_count must be >= 1.", "warning"),new EvidenceRule("excessive_member_deficit_count", new string[]{"member_deficit_count"}, r=>N(Get(r,"member_deficit_count"))<=0.0, "member_deficit_count must be <= 0.", "warning"),new EvidenceRule("excessive_excluded_warning_count", new string[]{"excluded_warning_count"}, r=>N(Get(r,"excluded_warning_count"))<=0.0, "excluded_warning_count must be <= 0.", "warning")},
                ["shared_parameter"]=new EvidenceRule[]{new EvidenceRule("missing_guid_value", new string[]{"guid_value"}, r=>B(Get(r,"guid_value")), "Required value is empty: guid_value", "warning"),new EvidenceRule("unbound_unused_parameter", new string[]{"bound_category_count","used_in_schedules"}, r=>B(Or(()=>N(Get(r,"bound_category_count"))>N(0), ()=>Get(r,"used_in_schedules"))), "Shared parameter has no binding or schedule usage.", "warning")},
                ["parking_circulation"]=new EvidenceRule[]{new EvidenceRule("insufficient_width_mm", new string[]{"width_mm"}, r=>N(Get(r,"width_mm"))>=2440.0, "width_mm must be >= 2440.0.", "warning",r=>Equal(Get(r,"record_kind"),"stall")),new EvidenceRule("insufficient_length_mm", new string[]{"length_mm"}, r=>N(Get(r,"length_mm"))>=5000.0, "length_mm must be >= 5000.0.", "warning",r=>Equal(Get(r,"record_kind"),"stall")),new EvidenceRule("insufficient_headroom_mm", new string[]{"headroom_mm"}, r=>N(Get(r,"headroom_mm"))>=2200.0, "headroom_mm must be >= 2200.0.", "warning",r=>Equal(Get(r,"record_kind"),"stall")),new EvidenceRule("steep_unblended_ramp", new string[]{"slope_pct","has_transition_blends"}, r=>B(Or(()=>N(Get(r,"slope_pct"))<=N(15), ()=>Get(r,"has_transition_blends"))), "Ramp exceeds 15% without a declared transition.", "warning",r=>Equal(Get(r,"record_kind"),"ramp"))},
                ["roof_drainage"]=new EvidenceRule[]{new EvidenceRule("insufficient_slope_pct", new string[]{"slope_pct"}, r=>N(Get(r,"slope_pct"))>=1.5, "slope_pct must be >= 1.5.", "warning"),new EvidenceRule("insufficient_primary_drain_count", new string[]{"primary_drain_count"}, r=>N(Get(r,"primary_drain_count"))>=1.0, "primary_drain_count must be >= 1.", "warning"),new EvidenceRule("insufficient_overflow_scupper_count", new string[]{"overflow_scupper_count"}, r=>N(Get(r,"overflow_scupper_count"))>=1.0, "overflow_scupper_count must be >= 1.", "warning"),new EvidenceRule("insufficient_parapet_height_mm", new string[]{"parapet_height_mm"}, r=>N(Get(r,"parapet_height_mm"))>=1100.0, "parapet_height_mm must be >= 1100.0.", "warning")},
                ["iso19650_cde"]=new EvidenceRule[]{new EvidenceRule("missing_container_id", new string[]{"container_id"}, r=>B(Get(r,"container_id")), "Required value is empty: container_id", "warning"),new EvidenceRule("missing_suitability_code", new string[]{"suitability_code"}, r=>B(Get(r,"suitability_code")), "Required value is empty: suitability_code", "warning"),new EvidenceRule("missing_revision_code", new string[]{"revision_code"}, r=>B(Get(r,"revision_code")), "Required value is empty: revision_code", "warning")},
                ["elevator_shaft"]=new EvidenceRule[]{new EvidenceRule("insufficient_pit_depth_mm", new string[]{"pit_depth_mm"}, r=>N(Get(r,"pit_depth_mm"))>=1400.0, "pit_depth_mm must be >= 1400.0.", "warning"),new EvidenceRule("insufficient_overhead_mm", new string[]{"overhead_mm"}, r=>N(Get(r,"overhead_mm"))>=3600.0, "overhead_mm must be >= 3600.0.", "warning"),new EvidenceRule("insufficient_enclosure_rating_min", new string[]{"enclosure_rating_min"}, r=>N(Get(r,"enclosure_rating_min"))>=120.0, "enclosure_rating_min must be >= 120.", "warning")},
                ["room_acoustics"]=new EvidenceRule[]{new EvidenceRule("excessive_rt60", new[]{"rt60_seconds","required_rt60_seconds"}, r=>B(N(Get(r,"rt60_seconds"))<=N(Get(r,"required_rt60_seconds"))), "Sabine RT60 from measured room surfaces exceeds the specified target.", "warning")},
                ["boq_reconciliation"]=new EvidenceRule[]{new EvidenceRule("missing_cost_code", new string[]{"cost_code"}, r=>B(Get(r,"cost_code")), "Required value is empty: cost_code", "warning"),new EvidenceRule("insufficient_unit_cost", new string[]{"unit_cost"}, r=>N(Get(r,"unit_cost"))>=0.01, "unit_cost must be >= 0.01.", "warning"),new EvidenceRule("insufficient_net_quantity", new string[]{"net_quantity"}, r=>N(Get(r,"net_quantity"))>=0.0, "net_quantity must be >= 0.0.", "warning"),new EvidenceRule("missing_unit_of_measure", new string[]{"unit_of_measure"}, r=>B(Get(r,"unit_of_measure")), "Required value is empty: unit_of_measure", "warning")},
                ["medical_gas"]=new EvidenceRule[]{new EvidenceRule("missing_gas_type", new string[]{"gas_type"}, r=>B(Get(r,"gas_type")), "Required value is empty: gas_type", "warning",r=>Equal(Get(r,"record_kind"),"pipe")),new EvidenceRule("missing_material_code", new string[]{"material_code"}, r=>B(Get(r,"material_code")), "Required value is empty: material_code", "warning",r=>Equal(Get(r,"record_kind"),"pipe")),new EvidenceRule("insufficient_diameter_mm", new string[]{"diameter_mm"}, r=>N(Get(r,"diameter_mm"))>=1.0, "diameter_mm must be >= 1.0.", "warning",r=>Equal(Get(r,"record_kind"),"pipe")),new EvidenceRule("excessive_pressure_drop_kpa", new string[]{"pressure_drop_kpa"}, r=>N(Get(r,"pressure_drop_kpa"))<=20.0, "pressure_drop_kpa must be <= 20.0.", "warning",r=>Equal(Get(r,"record_kind"),"pipe")),new EvidenceRule("unverified_has_color_band", new string[]{"has_color_band"}, r=>Get(r,"has_color_band") is true, "Model verification flag is false: has_color_band", "warning",r=>Equal(Get(r,"record_kind"),"pipe")),new EvidenceRule("insufficient_zone_valve_count", new string[]{"zone_valve_count"}, r=>N(Get(r,"zone_valve_count"))>=1.0, "zone_valve_count must be >= 1.", "warning",r=>Equal(Get(r,"record_kind"),"pipe")),new EvidenceRule("missing_zone_id", new string[]{"zone_id"}, r=>B(Get(r,"zone_id")), "Required value is empty: zone_id", "warning"),new EvidenceRule("unverified_is_corridor_accessible", new string[]{"is_corridor_accessible"}, r=>Get(r,"is_corridor_accessible") is true, "Model verification flag is false: is_corridor_accessible", "warning",r=>Equal(Get(r,"record_kind"),"valve")),new EvidenceRule("insufficient_elevation_mm", new string[]{"elevation_mm"}, r=>N(Get(r,"elevation_mm"))>=1200.0, "elevation_mm must be >= 1200.0.", "warning",r=>Equal(Get(r,"record_kind"),"valve")),new EvidenceRule("excessive_elevation_mm", new string[]{"elevation_mm"}, r=>N(Get(r,"elevation_mm"))<=1800.0, "elevation_mm must be <= 1800.0.", "warning",r=>Equal(Get(r,"record_kind"),"valve")),new EvidenceRule("unverified_has_pressure_gauge", new string[]{"has_pressure_gauge"}, r=>Get(r,"has_pressure_gauge") is true, "Model verification flag is false: has_pressure_gauge", "warning",r=>Equal(Get(r,"record_kind"),"valve"))},
                ["seismic_bracing"]=new EvidenceRule[]{new EvidenceRule("insufficient_transverse_brace_count", new string[]{"transverse_brace_count"}, r=>N(Get(r,"transverse_brace_count"))>=1.0, "transverse_brace_count must be >= 1.", "warning"),new EvidenceRule("insufficient_longitudinal_brace_count", new string[]{"longitudinal_brace_count"}, r=>N(Get(r,"longitudinal_brace_count"))>=1.0, "longitudinal_brace_count must be >= 1.", "warning"),new EvidenceRule("excessive_max_transverse_spacing_m", new string[]{"max_transverse_spacing_m"}, r=>N(Get(r,"max_transverse_spacing_m"))<=12.0, "max_transverse_spacing_m must be <= 12.0.", "warning"),new EvidenceRule("insufficient_importance_factor", new string[]{"importance_factor"}, r=>N(Get(r,"importance_factor"))>=1.0, "importance_factor must be >= 1.0.", "warning"),new EvidenceRule("seismic_joint_flexibility", new string[]{"crosses_seismic_joint","has_flexible_joint"}, r=>B(Or(()=>!B(Get(r,"crosses_seismic_joint")), ()=>Get(r,"has_flexible_joint"))), "Seismic joint crossing has no flexible connection.", "warning")},
                ["modular_prefab"]=new EvidenceRule[]{new EvidenceRule("crane_overload", new[]{"gross_weight_kg","crane_swl_kg"}, r=>B(N(Get(r,"gross_weight_kg"))<=N(Get(r,"crane_swl_kg"))), "Calculated member mass exceeds the specified crane SWL.", "warning"),new EvidenceRule("insufficient_lifting_lug_count", new string[]{"lifting_lug_count"}, r=>N(Get(r,"lifting_lug_count"))>=4.0, "lifting_lug_count must be >= 4.", "warning"),new EvidenceRule("insufficient_splice_clearance_mm", new string[]{"splice_clearance_mm"}, r=>N(Get(r,"splice_clearance_mm"))>=100.0, "splice_clearance_mm must be >= 100.0.", "warning"),new EvidenceRule("excessive_width_mm", new string[]{"width_mm"}, r=>N(Get(r,"width_mm"))<=3000.0, "width_mm must be <= 3000.0.", "warning"),new EvidenceRule("excessive_height_mm", new string[]{"height_mm"}, r=>N(Get(r,"height_mm"))<=4000.0, "height_mm must be <= 4000.0.", "warning")},
                ["radiant_hydronic"]=new EvidenceRule[]{new EvidenceRule("excessive_loop_length_m", new string[]{"loop_length_m"}, r=>N(Get(r,"loop_length_m"))<=120.0, "loop_length_m must be <= 120.0.", "warning"),new EvidenceRule("insufficient_pipe_outer_diam_mm", new string[]{"pipe_outer_diam_mm"}, r=>N(Get(r,"pipe_outer_diam_mm"))>=10.0, "pipe_outer_diam_mm must be >= 10.0.", "warning"),new EvidenceRule("excessive_pressure_drop_kpa", new string[]{"pressure_drop_kpa"}, r=>N(Get(r,"pressure_drop_kpa"))<=30.0, "pressure_drop_kpa must be <= 30.0.", "warning"),new EvidenceRule("excessive_surface_temp_c", new string[]{"surface_temp_c"}, r=>N(Get(r,"surface_temp_c"))<=29.0, "surface_temp_c must be <= 29.0.", "warning"),new EvidenceRule("missing_mode", new string[]{"mode"}, r=>B(Get(r,"mode")), "Required value is empty: mode", "warning")},
                ["lightning_protection"]=new EvidenceRule[]{new EvidenceRule("missing_lps_class", new string[]{"lps_class"}, r=>B(Get(r,"lps_class")), "Required value is empty: lps_class", "warning"),new EvidenceRule("insufficient_roof_perimeter_m", new string[]{"roof_perimeter_m"}, r=>N(Get(r,"roof_perimeter_m"))>=1.0, "roof_perimeter_m must be >= 1.0.", "warning"),new EvidenceRule("insufficient_down_conductor_count", new string[]{"down_conductor_count"}, r=>N(Get(r,"down_conductor_count"))>=2.0, "down_conductor_count must be >= 2.", "warning"),new EvidenceRule("excessive_earth_resistance_ohm", new string[]{"earth_resistance_ohm"}, r=>N(Get(r,"earth_resistance_ohm"))<=10.0, "earth_resistance_ohm must be <= 10.0.", "warning"),new EvidenceRule("excessive_air_mesh_width_m", new string[]{"air_mesh_width_m"}, r=>N(Get(r,"air_mesh_width_m"))<=10.0, "air_mesh_width_m must be <= 10.0.", "warning"),new EvidenceRule("unverified_has_type1_spd", new string[]{"has_type1_spd"}, r=>Get(r,"has_type1_spd") is true, "Model verification flag is false: has_type1_spd", "warning")},
                ["commissioning_cx"]=new EvidenceRule[]{new EvidenceRule("unverified_fat_completed", new string[]{"fat_completed"}, r=>Get(r,"fat_completed") is true, "Model verification flag is false: fat_completed", "warning"),new EvidenceRule("unverified_sat_completed", new string[]{"sat_completed"}, r=>Get(r,"sat_completed") is true, "Model verification flag is false: sat_completed", "warning"),new EvidenceRule("unverified_pfc_completed", new string[]{"pfc_completed"}, r=>Get(r,"pfc_completed") is true, "Model verification flag is false: pfc_completed", "warning"),new EvidenceRule("unverified_fpt_completed", new string[]{"fpt_completed"}, r=>Get(r,"fpt_completed") is true, "Model verification flag is false: fpt_completed", "warning"),new EvidenceRule("unverified_ist_completed", new string[]{"ist_completed"}, r=>Get(r,"ist_completed") is true, "Model verification flag is false: ist_completed", "warning"),new EvidenceRule("missing_om_manual_url", new string[]{"om_manual_url"}, r=>B(Get(r,"om_manual_url")), "Required value is empty: om_manual_url", "warning"),new EvidenceRule("excessive_open_cat_a_snags", new string[]{"open_cat_a_snags"}, r=>N(Get(r,"open_cat_a_snags"))<=0.0, "open_cat_a_snags must be <= 0.", "warning"),new EvidenceRule("excessive_tab_tolerance_pct", new string[]{"tab_tolerance_pct"}, r=>N(Get(r,"tab_tolerance_pct"))<=10.0, "tab_tolerance_pct must be <= 10.0.", "warning")},
        };

    // --- Shared helpers ---

    internal static object? Get(IDictionary<string, object?> row, string key, object? fallback = null) =>
        row.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>
    /// All truthiness for predicates, filters, Or, And and element-id handling comes from
    /// PyText.Truthy, so changing it shifts which records pass rules such as the "Required value is
    /// empty" checks.
    /// </summary>
    internal static bool B(object? value) => PyText.Truthy(value);

    /// <summary>
    /// Null becomes "", so callers such as CleanText and the cleanroom filter can call string
    /// methods on the result without a null check; every other value is formatted by PyText.Str.
    /// </summary>
    internal static string S(object? value) => value is null ? "" : PyText.Str(value);

    /// <summary>
    /// Numeric coercion behind every threshold rule and the report score read in CatalogProjection.
    /// </summary>
    internal static double N(object? value)
    {
        // A null throws instead of reading as zero, so a rule reaching an absent number raises
        // rather than passing or failing silently; Evaluate keeps listed fields from reaching here
        // null by testing IsMissing first.
        if (value is null) throw new InvalidOperationException("Missing numeric model evidence");
        // Invariant culture fixes '.' as the decimal point, so "12.5" reads the same on every
        // machine; bools convert to 1 or 0, and values with no numeric conversion throw.
        return Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }

    // Python `or` chain: returns the first truthy operand, else the last.
    internal static object? Or(params Func<object?>[] values)
    {
        // Operands are lambdas so later ones run only when needed. For panic_hardware with
        // panic_required false, the first operand is already true and panic_hardware is never
        // read. With no operands the result is null.
        object? value = null;
        foreach (var next in values)
        {
            value = next();
            // The operand itself is returned, not a bool, so rule predicates wrap the result in B
            // to get pass or fail.
            if (B(value)) return value;
        }
        return value;
    }

    // Python `and` chain: returns the first falsy operand, else the last.
    internal static object? And(params Func<object?>[] values)
    {
        // Division rules put a positive-denominator test first: when it fails, And stops and
        // returns false, so the division never runs and the rule fails. Example: wall_area_m2 0
        // fails excessive_wwr, while wall 50 with glazing 15 gives 0.3, within 0.4, and passes.
        // With no operands the result is null.
        object? value = null;
        foreach (var next in values)
        {
            value = next();
            // The operand that stops the chain is returned unchanged, so a falsy non-bool value
            // such as 0 or "" can come back from And and must be passed through B.
            if (!B(value)) return value;
        }
        return value;
    }

    /// <summary>
    /// Loose equality used by record_kind filters, the count rules and CatalogProjection's Count
    /// helper.
    /// </summary>
    internal static bool Equal(object? a, object? b)
    {
        // Two nulls are equal; a null never equals a non-null value.
        if (a is null || b is null)
            return a is null && b is null;
        // Strings match only strings, ordinally and case-sensitively, so "Vent" differs from
        // "vent" and text "0" never equals numeric 0; a rebar_count stored as "0" therefore still
        // lets the spacing rule apply.
        if (a is string || b is string)
            return a is string && b is string && Equals(a, b);
        // Other convertible values compare as doubles, so int 1, long 1, 1.0 and true all equal 1,
        // which lets titleblock_count 1.0 pass the exactly-one rule.
        if (a is IConvertible && b is IConvertible)
            return N(a) == N(b);
        // Values that are not IConvertible fall back to object.Equals.
        return Equals(a, b);
    }

    // --- Public framework helpers ---

    public static bool IsMissing(object? value)
    {
        // Decides whether a value counts as absent evidence; Evaluate uses it to sort rules into
        // run or skipped.
        if (value is null) return true;
        // Text is trimmed and lowercased before the lookup, so "  N/A " and "" are both missing.
        if (value is string s)
            return Placeholders.Contains(s.Trim().ToLowerInvariant());
        // NaN and infinity count as missing because no threshold comparison on them is meaningful.
        if (value is double d) return double.IsNaN(d) || double.IsInfinity(d);
        if (value is float f) return float.IsNaN(f) || float.IsInfinity(f);
        // Everything else is present, including false, 0 and empty collections, so the rule
        // predicate decides on such values.
        return false;
    }

    /// <summary>
    /// Missing or placeholder values become "", so "TBD" yields an empty string; all other values
    /// are formatted and trimmed.
    /// </summary>
    public static string CleanText(object? value) => IsMissing(value) ? "" : S(value).Trim();

    /// <summary>
    /// Lenient number reading that returns null instead of throwing, used for optional comparisons
    /// such as the rebar cover candidates.
    /// </summary>
    public static double? OptionalFloat(object? value)
    {
        // Bools are excluded so true never reads as 1.
        if (value is null || value is bool) return null;
        // Commas become dots before parsing, so "1,5" reads as 1.5; a value with both, such as
        // "1,234.5", becomes "1.234.5" and fails to parse, giving null.
        var text = S(value).Trim().Replace(',', '.');
        // NaN and infinity parse under the Float style but are rejected here, so the result is
        // always a finite number or null.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
               && !double.IsNaN(d) && !double.IsInfinity(d) ? d : null;
    }

    /// <summary>
    /// Three-way boolean reading where null means the value could not be decided.
    /// </summary>
    public static bool? OptionalBool(object? value)
    {
        if (value is null) return null;
        if (value is bool b) return b;
        // Numeric types are true when nonzero, so 2 and -1 are true and 0.0 is false.
        if (value is byte or short or int or long or float or double or decimal)
            return N(value) != 0.0;
        // Text is trimmed and lowercased first, so " YES " matches "yes".
        var normalized = S(value).Trim().ToLowerInvariant();
        // Only exact entries of these word lists decide the result.
        if (new[] { "1", "yes", "true", "y", "evet", "e", "pass", "passed", "ok", "done", "complete", "completed" }.Contains(normalized))
            return true;
        if (new[] { "0", "no", "false", "n", "hayir", "hayır", "h", "fail", "failed" }.Contains(normalized))
            return false;
        // Unrecognised text such as "2" or "maybe" stays undecided rather than defaulting to
        // false.
        return null;
    }

    /// <summary>
    /// Any non-string sequence becomes a list of its elements; strings, scalars and null give an
    /// empty list, so a text value is never split into characters.
    /// </summary>
    internal static List<object?> Items(object? raw) =>
        raw is IEnumerable e and not string ? e.Cast<object?>().ToList() : new List<object?>();

    /// <summary>
    /// Keeps only elements that are Dictionary&lt;string, object?&gt; and drops other shapes
    /// without error; CatalogProjection reads records through this, so records of another
    /// IDictionary type are left out of its totals.
    /// </summary>
    internal static List<Dictionary<string, object?>> Rows(object? raw) =>
        Items(raw).OfType<Dictionary<string, object?>>().ToList();

    /// <summary>
    /// Builds the finding for a record that lacks data; Evaluate also uses it for a collection
    /// error, passing that error as detail.
    /// </summary>
    public static Dictionary<string, object?> MissingDataFinding(
        object? elementId, object? name, IEnumerable<string> fields, string engine = "", string? detail = null)
    {
        // Null or empty field names are dropped; if none remain the default message names
        // "unknown".
        var cleanFields = fields.Where(f => !string.IsNullOrEmpty(f)).ToList();
        // The id stays 0 unless the value is truthy and converts to a long.
        long id = 0;
        try
        {
            // A conversion failure of the three caught kinds, such as text "abc", leaves the id at
            // 0 instead of raising.
            if (B(elementId)) id = Convert.ToInt64(elementId, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
        {
            // id stays 0
        }
        var defaultDetail = "Required model data is not available in the Revit model: "
            + (cleanFields.Count == 0 ? "unknown" : string.Join(", ", cleanFields)) + ".";
        // A non-empty detail replaces the default text in both message and detail.
        var msg = string.IsNullOrEmpty(detail) ? defaultDetail : detail!;
        // These fixed kind and status values make the finding count under missing_model_data in
        // counts_by_kind and never as a FAIL.
        return new Dictionary<string, object?>
        {
            ["kind"] = "missing_model_data",
            ["issue_type"] = "MISSING_MODEL_DATA",
            ["status"] = "MISSING_MODEL_DATA",
            ["data_status"] = "UNVERIFIABLE",
            ["severity"] = "warning",
            ["element_id"] = id,
            ["name"] = S(name).Trim(),
            ["engine"] = engine.Trim(),
            ["missing_fields"] = cleanFields,
            ["message"] = msg,
            ["detail"] = msg,
        };
    }

    /// <summary>
    /// Runs every rule for the engine over every record. An unknown engine name throws
    /// KeyNotFoundException at the Rules lookup, and a null input is treated as no records.
    /// </summary>
    public static Dictionary<string, object?> Evaluate(
        IEnumerable<IDictionary<string, object?>>? input, string engine, string? collectionError = null)
    {
        // The input is materialised once, so it is enumerated a single time and its count is known
        // for the status decisions.
        var records = (input?.ToList() ?? new List<IDictionary<string, object?>>());
        var rules = Rules[engine];
        var findings = new List<Dictionary<string, object?>>();
        // missing counts records with any data gap, unverifiable counts records where no rule ran,
        // and evaluated totals the rules that ran across all records.
        int missing = 0, unverifiable = 0, evaluated = 0;

        foreach (var record in records)
        {
            // Uses element_id, else instance_id, else 0. Get checks key presence only, so a
            // present element_id holding null yields null, not the instance_id fallback.
            var elementId = Get(record, "element_id", Get(record, "instance_id", 0));
            var name = Get(record, "name", Get(record, "link_name", ""));
            var missingFields = new List<string>();
            // Counts every rule whose predicate ran on this record, whether it passed or failed.
            var passed = 0;

            foreach (var rule in rules)
            {
                // A rule rejected by its filter neither counts as run nor reports gaps.
                if (rule.Applies != null && !rule.Applies(record)) continue;
                // Any missing field skips the whole rule. Gaps merge without duplicates in
                // first-seen order, so two slope rules both needing slope_pct report it once.
                var absent = rule.Fields.Where(f => IsMissing(Get(record, f))).ToList();
                if (absent.Count > 0)
                {
                    foreach (var f in absent) if (!missingFields.Contains(f)) missingFields.Add(f);
                    continue;
                }
                passed++;
                // A false predicate adds one FAIL finding per rule, so one record can produce
                // several.
                if (!rule.Predicate(record))
                {
                    // The observed map reads record[f] directly; a field whose key is absent reads
                    // as null, counts as missing and would already have skipped the rule, so the
                    // indexer does not throw here.
                    findings.Add(new Dictionary<string, object?>
                    {
                        ["element_id"] = elementId,
                        ["name"] = name,
                        ["kind"] = rule.Code,
                        ["issue_type"] = rule.Code,
                        ["status"] = "FAIL",
                        ["severity"] = rule.Severity,
                        ["message"] = rule.Message,
                        ["detail"] = rule.Message,
                        ["observed"] = rule.Fields.ToDictionary(f => f, f => record[f]),
                    });
                }
            }

            // Gaps the record lists itself under _missing_fields join the rule gaps after
            // conversion with S, so they raise a missing-data finding even when every rule ran.
            foreach (var f in Items(Get(record, "_missing_fields")))
            {
                var fs = S(f);
                if (!missingFields.Contains(fs)) missingFields.Add(fs);
            }

            // Each record yields at most one missing-data finding, listing all of its gaps
            // together.
            if (missingFields.Count > 0)
            {
                missing++;
                findings.Add(MissingDataFinding(elementId, name, missingFields, engine));
            }
            // A record where no rule ran, because every rule was filtered out or short of data, is
            // unverifiable; for example, a daylight_glazing record whose record_kind is neither
            // facade nor room.
            if (passed == 0) unverifiable++;
            evaluated += passed;
        }

        // Grouping covers every finding, so missing_model_data appears beside the rule codes.
        var byKind = findings.GroupBy(f => S(f["kind"])).ToDictionary(g => g.Key, g => g.Count());
        // Only rule failures count; missing-data findings do not lower the score.
        var failed = findings.Count(f => Equals(f["status"], "FAIL"));
        // Example: 40 checks with 6 failures gives 100 × (1 − 6/40) = 85.0. The Max(1, …) keeps
        // the divisor above zero when nothing ran, which yields 100.
        var rawScore = Math.Max(0.0, 100.0 * (1.0 - failed / (double)Math.Max(1, evaluated)));

        string dataStatus;
        // Precedence runs collection error, empty input, all records unverifiable, any gap, then
        // verified. Example: with 10 records and 2 unverifiable the result is PARTIAL; with all 10
        // unverifiable it is UNVERIFIABLE.
        if (!string.IsNullOrEmpty(collectionError)) dataStatus = "UNVERIFIABLE";
        else if (records.Count == 0) dataStatus = "NOT_APPLICABLE";
        else if (unverifiable >= records.Count) dataStatus = "UNVERIFIABLE";
        else if (unverifiable > 0 || missing > 0) dataStatus = "PARTIAL";
        else dataStatus = "VERIFIED";

        // Failures outrank gaps: a PARTIAL run with any failure reports FAIL, and one without
        // failures reports MISSING_MODEL_DATA.
        var status = dataStatus == "UNVERIFIABLE" || dataStatus == "NOT_APPLICABLE"
            ? dataStatus
            : failed > 0 ? "FAIL" : dataStatus == "PARTIAL" ? "MISSING_MODEL_DATA" : "PASS";

        // The report holds the same findings list instance that later additions go into.
        // readiness_score is forced to 0 only for UNVERIFIABLE, so NOT_APPLICABLE keeps the 100
        // from zero checks. missing_data_record_count is the larger of the two counts, not their
        // union.
        var report = new Dictionary<string, object?>
        {
            ["engine"] = engine,
            ["records"] = records,
            ["record_count"] = records.Count,
            ["findings"] = findings,
            ["finding_count"] = findings.Count,
            ["counts_by_kind"] = byKind,
            ["evaluated_check_count"] = evaluated,
            ["failed_check_count"] = failed,
            ["readiness_score"] = dataStatus == "UNVERIFIABLE" ? 0.0 : PyText.Round(rawScore, 2),
            ["status"] = status,
            ["data_status"] = dataStatus,
            ["in_scope_count"] = records.Count,
            ["unverifiable_count"] = unverifiable,
            ["missing_data_record_count"] = Math.Max(missing, unverifiable),
            ["verified_count"] = Math.Max(0, records.Count - unverifiable),
        };

        // The collection-error finding is added to the shared list after the report is built, so
        // finding_count is set again; counts_by_kind was computed earlier and does not include it.
        if (!string.IsNullOrEmpty(collectionError))
        {
            report["collection_error"] = collectionError!.Trim();
            findings.Add(MissingDataFinding(0, engine, new[] { "collection" }, engine, collectionError));
            report["finding_count"] = findings.Count;
        }
        return report;
    }

    /// <summary>
    /// Expects the report keys readiness_score, engine, data_status, status and finding_count; the
    /// indexer throws KeyNotFoundException if one is absent, and N throws on a null score.
    /// </summary>
    public static Dictionary<string, object?> CatalogProjection(IDictionary<string, object?> report, bool nested = false)
    {
        // Top-level copy only: lists and dictionaries inside are still shared with the passed
        // report.
        var data = new Dictionary<string, object?>(report);
        var score = N(data["readiness_score"]);
        var scoreKeys = new[] { "health_score", "compliance_score", "handover_score",
            "dfma_readiness_score", "hydronic_score", "lps_compliance_score", "cx_readiness_score",
            "facade_structural_score", "reconciliation_score", "acoustics_score",
            "cover_compliance_score", "damper_compliance_score", "link_coordination_score" };
        // Every alias receives the same readiness score, whichever engine produced it.
        foreach (var key in scoreKeys) data[key] = score;

        // Records and findings go through Rows, so only Dictionary<string, object?> entries are
        // counted below.
        var records = Rows(Get(data, "records"));
        var findings = Rows(Get(data, "findings"));
        var engine = S(data["engine"]);

        var countKeys = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["constructability_access"] = "total_doors",
            ["equipment_maintenance"] = "equipment_count",
            ["link_coordination"] = "total_links",
            ["site_earthwork"] = "total_toposolids",
            ["rebar_congestion"] = "total_elements",
            ["sheet_titleblock"] = "total_sheets",
            ["cobie_completeness"] = "total_elements",
            ["fm_handover"] = "asset_count",
            ["embodied_carbon"] = "total_elements",
            ["spec_keynote"] = "total_inspected",
            ["view_filter"] = "total_views",
            ["group_assembly"] = "total_groups",
            ["shared_parameter"] = "total_parameters",
            ["iso19650_cde"] = "total_containers",
            ["elevator_shaft"] = "total_shafts",
            ["room_acoustics"] = "room_count",
            ["roof_drainage"] = "total_roofs",
            ["boq_reconciliation"] = "total_elements",
            ["seismic_bracing"] = "component_count",
            ["modular_prefab"] = "module_count",
            ["radiant_hydronic"] = "loop_count",
            ["lightning_protection"] = "zone_count",
            ["commissioning_cx"] = "system_count",
            ["facade_wind_load"] = "anchor_count",
        };
        // Engines not in the map get no total key from this step.
        if (countKeys.TryGetValue(engine, out var countKey)) data[countKey] = records.Count;

        if (engine == "embodied_carbon")
        {
            // Runs after the map step and replaces total_elements with the number of distinct
            // element ids, so 5 material rows on 2 elements give total_elements 2 and
            // material_record_count 5; a record without element_id throws at the indexer.
            data["total_elements"] = records.Select(r => r["element_id"]).Distinct().Count();
            data["material_record_count"] = records.Count;
        }
        if (engine == "daylight_glazing")
        {
            // Count matches record_kind through Equal, so only the exact string counts.
            data["total_facade_walls"] = Count("facade");
            data["total_rooms"] = Count("room");
        }
        if (engine == "accessibility_ada")
        {
            data["total_doors"] = Count("door");
            data["total_rooms"] = Count("room");
        }
        if (engine == "parking_circulation")
        {
            data["total_stalls"] = Count("stall");
            data["total_ramps"] = Count("ramp");
        }
        if (engine == "view_filter")
        {
            // Distinct compares the boxed ids with Equals, so filter 7 attached to three views
            // counts once.
            data["total_filters"] = records.SelectMany(r => Items(Get(r, "attached_filter_ids"))).Distinct().Count();
        }
        if (engine == "medical_gas")
        {
            data["pipe_count"] = Count("pipe");
            data["valve_box_count"] = Count("valve");
        }

        // Any data status other than VERIFIED, including PARTIAL and NOT_APPLICABLE, grades
        // UNVERIFIABLE. Otherwise 85 gives B and 59.99 gives D.
        data["grade"] = !Equal(data["data_status"], "VERIFIED") ? "UNVERIFIABLE"
            : score >= 90 ? "A" : score >= 75 ? "B" : score >= 60 ? "C" : "D";
        // Set for every engine, giving 0 where no record has these kinds.
        data["space_count"] = Count("room");
        data["transfer_count"] = Count("transfer");

        // Severity matches "critical" case-insensitively; every other finding counts as a warning
        // and info_count stays 0.
        var critical = findings.Count(f => S(Get(f, "severity")).ToLowerInvariant() == "critical");
        data["critical_count"] = critical;
        data["warning_count"] = findings.Count - critical;
        data["info_count"] = 0;

        // Only a stored bool false counts, so a missing flag or the text "false" is left out; ids
        // fall back from element_id to instance_id to 0.
        var unpinned = records.Where(r => Get(r, "is_pinned") is bool b && !b).Select(r => Get(r, "element_id", Get(r, "instance_id", 0))).ToList();
        var unloaded = records.Where(r => Get(r, "is_loaded") is bool b && !b).Select(r => Get(r, "element_id", Get(r, "instance_id", 0))).ToList();
        data["unpinned_link_ids"] = unpinned;
        data["unloaded_link_ids"] = unloaded;
        data["unpinned_count"] = unpinned.Count;
        data["unloaded_count"] = unloaded.Count;

        if (engine == "cobie_completeness")
            data["missing_ifc_mapping_ids"] = records.Where(r => IsMissing(Get(r, "ifc_export_as"))).Select(r => r["element_id"]).ToList();
        if (engine == "iso19650_cde")
            data["missing_suitability_ids"] = records.Where(r => IsMissing(Get(r, "suitability_code"))).Select(r => r["element_id"]).ToList();
        if (engine == "rebar_congestion")
            data["cover_standardization_candidates"] = records.Where(r =>
            {
                // OptionalFloat lets text numbers take part. A record is a candidate when its
                // clear cover is non-negative but below the requirement, so 25 against 40
                // recommends 40; an unparsable value leaves the record out.
                var needed = OptionalFloat(Get(r, "clear_cover_mm"));
                var required = OptionalFloat(Get(r, "required_cover_mm"));
                return needed is { } a && required is { } b && a >= 0 && a < b;
            }).Select(r => new Dictionary<string, object?> { ["element_id"] = r["element_id"], ["recommended_cover_mm"] = OptionalFloat(Get(r, "required_cover_mm")), ["exposure_class"] = "model requirement" }).ToList();
        if (engine == "boq_reconciliation")
            data["backfill_candidates"] = records.Where(r => IsMissing(Get(r, "cost_code")) && !IsMissing(Get(r, "target_cost_code")))
                .Select(r => new Dictionary<string, object?> { ["element_id"] = r["element_id"], ["suggested_cost_code"] = r["target_cost_code"] }).ToList();

        // Fixed titles for engines whose name should not come from title-casing.
        var titles = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["medical_gas"] = "Healthcare Medical Gas",
            ["cleanroom_cascade"] = "Cleanroom Pressure Cascade",
        };
        // Example: "fire_compartment" becomes "Fire Compartment" and "iso19650_cde" becomes
        // "Iso19650 Cde".
        string Title(string e) => titles.TryGetValue(e, out var t) ? t :
            CultureInfo.InvariantCulture.TextInfo.ToTitleCase(e.Replace('_', ' '));
        // A four-line summary of title, status, data status and finding count.
        data["markdown"] = $"# {Title(engine)}\n\nStatus: {S(data["status"])}\nData: {S(data["data_status"])}\nFindings: {S(data["finding_count"])}";

        if (!nested) return data;
        // The nested form is a copy of data plus a report key pointing at data itself, so both
        // share the same inner values.
        return new Dictionary<string, object?>(data) { ["report"] = data };

        // A local function may be declared after the return; it reads the records list filtered
        // above.
        int Count(string kind) => records.Count(r => Equal(Get(r, "record_kind"), kind));
    }
}
