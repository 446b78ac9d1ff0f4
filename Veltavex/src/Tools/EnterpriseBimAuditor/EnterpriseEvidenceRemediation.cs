/*
 * Builds parameter and pin corrections for a fixed set of audit engines and applies them in two
 * phases. Prepare runs the engine's audit, collects target elements, and asks Proposal for one
 * change per element. It stores each target's state and its eligibility inputs as canonical JSON
 * inside a ReviewedEvidenceRemediation. Execute takes that review for the same Document, re-reads
 * the selected targets and stops if any snapshot drifted. It then applies the changes in one
 * checked transaction whose second callback recomputes the snapshots against the expected
 * post-change values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.EnterpriseBimAuditor;

/// <summary>
/// Holds the result of Prepare: the proposed rows plus per-element canonical snapshots keyed by
/// element id. Execute compares these snapshots against the live document before it writes
/// anything.
/// </summary>
public sealed class ReviewedEvidenceRemediation
{
    internal Document Document { get; }
    internal string JsonRows { get; }
    internal IReadOnlyDictionary<long, string> States { get; }
    internal IReadOnlyDictionary<long, string> SourceStates { get; }
    public string EngineId { get; }

    internal ReviewedEvidenceRemediation(
        Document doc,
        string engine,
        List<Dictionary<string, object?>> rows,
        Dictionary<long, string> states,
        Dictionary<long, string> sourceStates)
    {
        Document = doc;
        EngineId = engine;
        // Rows are kept only as JSON text, so the review cannot be altered through the row lists
        // passed in.
        JsonRows = Json.Serialize(rows, true, null, false, false);
        // Copies of the caller's dictionaries, so later edits to them do not change the review.
        States = new Dictionary<long, string>(states);
        SourceStates = new Dictionary<long, string>(sourceStates);
    }

    /// <summary>
    /// Parses JsonRows again on every access, so each caller gets new row dictionaries and mutating
    /// them cannot affect the stored review.
    /// </summary>
    public List<Dictionary<string, object?>> Rows => ((List<object?>)Json.Parse(JsonRows, 128)!).Cast<Dictionary<string, object?>>().ToList();
    /// <summary>
    /// Prepare adds exactly one state per row and target ids are distinct, so this equals the row
    /// count.
    /// </summary>
    public int Count => States.Count;
}

public static partial class EnterpriseEvidenceRemediation
{
    /// <summary>
    /// The keys are the only engines Prepare accepts, and each value names the transaction Execute
    /// opens for that engine.
    /// </summary>
    private static readonly Dictionary<string, string> TransactionNames = new(StringComparer.Ordinal)
    {
        ["link_coordination_audit"] = "Veltavex: Pin Unpinned Revit Links",
        ["ifc_cobie_export_readiness"] = "Veltavex: Backfill IFC Export Mapping",
        ["beps_iso19650_cde_naming_audit"] = "Veltavex: Stamp ISO 19650 Suitability",
        ["rebar_concrete_cover_congestion_audit"] = "Veltavex: Standardize Rebar Cover Metadata",
        ["boq_cost_code_reconciliation_audit"] = "Veltavex: Backfill 5D BOQ Cost Codes",
        ["seismic_bracing_nonstructural_audit"] = "Veltavex - Stamp Seismic Restraint Tags",
        ["fm_asset_barcode_preventive_maintenance_audit"] = "Veltavex - Stamp FM Asset Barcodes & PM Plan",
        ["commissioning_cx_ist_handover_audit"] = "Veltavex - Stamp Commissioning Cx Status",
        ["medical_gas_piping_zone_valve_audit"] = "Veltavex: Stamp Medical Gas NFPA 99 Tags",
        ["cleanroom_pressure_cascade_airlock_audit"] = "Veltavex: Stamp Cleanroom Pressure Cascade Tags",
        ["radiant_hydronic_loop_manifold_audit"] = "Veltavex: Stamp Radiant Hydronic Balancing Tags",
        ["lightning_protection_earthing_lps_audit"] = "Veltavex: Stamp IEC 62305 LPS Earthing Tags",
        ["wet_area_plumbing_slope_audit"] = "Veltavex: Stamp Wet-Area Waterproofing Tags",
        ["electrical_panel_circuit_load_audit"] = "Veltavex: Stamp Electrical Panel Balance Tags",
        ["mep_system_connectivity_audit"] = "Veltavex: Stamp Open MEP Connector Tags",
        ["acoustic_thermal_envelope_audit"] = "Veltavex: Stamp Envelope Acoustic & Thermal Tags",
        ["embodied_carbon_lca_calculator"] = "Veltavex: Stamp EN 15978 Embodied Carbon LCA Tags",
        ["energy_daylight_glazing_audit"] = "Veltavex: Stamp Facade Glazing SHGC & Daylight Tags",
    };

    /// <summary>
    /// Engines whose targets come from a named candidate list in the audit's raw report. Every
    /// other engine stamps the elements its report flags.
    /// </summary>
    private static readonly Dictionary<string, string> AuditKeys = new(StringComparer.Ordinal)
    {
        ["link_coordination_audit"] = "unpinned_link_ids",
        ["ifc_cobie_export_readiness"] = "missing_ifc_mapping_ids",
        ["beps_iso19650_cde_naming_audit"] = "missing_suitability_ids",
        ["rebar_concrete_cover_congestion_audit"] = "cover_standardization_candidates",
        ["boq_cost_code_reconciliation_audit"] = "backfill_candidates",
    };

    public static IReadOnlyCollection<string> EngineIds => TransactionNames.Keys.ToList().AsReadOnly();

    /// <summary>
    /// Strings are excluded because a string is itself enumerable as characters. Any non-enumerable
    /// value yields an empty list.
    /// </summary>
    private static List<object?> Items(object? value) => value is System.Collections.IEnumerable en && value is not string ? en.Cast<object?>().ToList() : [];
    private static object? Get(IDictionary<string, object?> row, string key) => row.TryGetValue(key, out var v) ? v : null;
    /// <summary>
    /// All snapshot comparisons are string comparisons of this serialization, so equal content must
    /// produce equal text.
    /// </summary>
    private static string Canonical(object? value) => Json.Serialize(value, true, null, true, false);

    /// <summary>
    /// Maps element id to candidate row. Stamp engines get an empty map without running their audit
    /// here.
    /// </summary>
    private static Dictionary<long, Dictionary<string, object?>> Candidates(Document doc, string engine)
    {
        var result = new Dictionary<long, Dictionary<string, object?>>();
        if (!AuditKeys.TryGetValue(engine, out var jsonKey)) return result;
        var audit = EnterpriseAuditService.RunSingle(doc, engine);
        // Only an explicit false "ok" fails. A report with no "ok" key passes on to the raw_report
        // check.
        if (Get(audit, "ok") is bool reportOk && !reportOk)
            throw new InvalidOperationException("The source audit failed: " + Get(audit, "error"));
        if (Get(audit, "raw_report") is not IDictionary<string, object?> raw)
            throw new InvalidOperationException("Source audit report is missing.");
        if (!raw.ContainsKey(jsonKey))
            throw new InvalidOperationException("Source audit did not return correction candidates: " + jsonKey);
        var items = Items(raw[jsonKey]);
        // The IFC list is cut to its first 100 items in report order, before invalid ids are
        // filtered out.
        if (engine == "ifc_cobie_export_readiness") items = items.Take(100).ToList();
        foreach (var item in items)
        {
            // A bare item is wrapped as a row, so an item 12345 becomes {"element_id": 12345}.
            Dictionary<string, object?> row = item as Dictionary<string, object?> ?? new() { ["element_id"] = item };
            var id = Ids.SafeValue(Get(row, "element_id"));
            if (id <= 0) continue;
            // A repeated id is accepted only if its row serializes identically to the one already
            // stored.
            if (result.ContainsKey(id) && Canonical(result[id]) != Canonical(row))
                throw new InvalidOperationException("The source audit has conflicting corrections for one target.");
            result[id] = row;
        }
        return result;
    }

    /// <summary>
    /// Returns null when the element has no parameter of that name, and throws when the name
    /// matches more than one.
    /// </summary>
    private static Parameter? Named(Element element, string name)
    {
        var parameters = element.GetParameters(name).ToList();
        if (parameters.Count > 1) throw new InvalidOperationException("Ambiguous parameter '" + name + "' on element " + Ids.Val(element.Id) + ".");
        return parameters.SingleOrDefault();
    }

    /// <summary>
    /// Order is lookup priority for SelectorText. SourceState records the same list so that
    /// eligibility drift can be detected.
    /// </summary>
    private static string[] SelectorNames(string engine) => engine switch
    {
        "seismic_bracing_nonstructural_audit" => ["System Classification", "System Type"],
        "medical_gas_piping_zone_valve_audit" => ["System Type", "System Classification", "Comments"],
        "cleanroom_pressure_cascade_airlock_audit" => ["Name", "Department", "Comments"],
        "radiant_hydronic_loop_manifold_audit" => ["Comments", "System Name", "System Type"],
        "lightning_protection_earthing_lps_audit" => ["Comments", "Type Name", "Mark"],
        "wet_area_plumbing_slope_audit" => ["Name", "Department"],
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Returns the trimmed text of the first selector parameter that has a non-empty value, falling
    /// back per engine.
    /// </summary>
    private static string SelectorText(Element element, string engine)
    {
        foreach (var name in SelectorNames(engine))
        {
            var parameter = Named(element, name);
            // For the wet-area engine, a parameter without a value is skipped rather than read.
            if (parameter is null || (engine == "wet_area_plumbing_slope_audit" && !parameter.HasValue)) continue;
            string? value;
            try
            {
                value = parameter.AsString();
                // Non-string storage gives no AsString text, so the display-formatted value is
                // used instead.
                if (string.IsNullOrEmpty(value)) value = parameter.AsValueString();
            }
            catch { continue; }
            if (string.IsNullOrEmpty(value)) continue;
            // A whitespace-only value stops the search. Wet-area returns the element name, and
            // other engines return "" from the next line rather than trying later selectors.
            if (engine == "wet_area_plumbing_slope_audit" && value.Trim().Length == 0) return element.Name;
            return value.Trim();
        }
        return engine switch
        {
            "seismic_bracing_nonstructural_audit" => "STANDARD",
            "wet_area_plumbing_slope_audit" => element.Name,
            _ => "",
        };
    }
    /// <summary>
    /// Snapshots the inputs that decide whether and how an element is corrected: its candidate row,
    /// every selector parameter, connector counts and room area. Execute uses it to detect changed
    /// eligibility.
    /// </summary>
    private static Dictionary<string, object?> SourceState(Element element, string engine, Dictionary<long, Dictionary<string, object?>> candidates)
    {
        var state = new Dictionary<string, object?>
        {
            ["candidate"] = candidates.TryGetValue(Ids.Val(element.Id), out var candidate) ? candidate : null,
        };
        var selectors = new List<Dictionary<string, object?>>();
        foreach (var name in SelectorNames(engine))
        {
            var parameter = Named(element, name);
            string? text = null, formatted = null;
            if (parameter is not null)
            {
                try
                {
                    text = parameter.AsString();
                    // The formatted text is kept only for non-string storage. For string
                    // parameters it stays null.
                    formatted = parameter.StorageType == StorageType.String ? null : parameter.AsValueString();
                }
                catch { }
            }
            selectors.Add(new Dictionary<string, object?>
            {
                ["name"] = name,
                ["id"] = Ids.Val(parameter?.Id),
                ["has_value"] = parameter?.HasValue,
                ["text"] = text,
                ["formatted"] = formatted,
            });
        }
        state["selectors"] = selectors;
        if (engine == "mep_system_connectivity_audit")
        {
            var (connectors, open) = EnterpriseCollectors.InspectMepConnectors(element);
            state["connector_count"] = connectors;
            state["open_count"] = open;
        }

        if (engine == "wet_area_plumbing_slope_audit")
            state["room_area"] = (element as Room)?.Area ?? 0;
        return state;
    }

    /// <summary>
    /// Resolves the reviewed parameter by built-in id when one was recorded, else by name. It then
    /// requires the same parameter id as at review time.
    /// </summary>
    private static Parameter ParameterFor(Element element, Dictionary<string, object?> change)
    {
        var parameter = change.ContainsKey("bip")
            ? element.get_Parameter((BuiltInParameter)Convert.ToInt32(change["bip"], CultureInfo.InvariantCulture))
            : Named(element, (string)change["parameter_name"]!);
        if (parameter is null || Ids.Val(parameter.Id) != Ids.Val(change["parameter_id"]))
            throw new InvalidOperationException("A reviewed parameter changed identity or is missing.");
        return parameter;
    }

    /// <summary>
    /// Snapshot of element identity and placement. Text changes add the target parameter's id,
    /// storage, read-only flag and current value; pinned changes add nothing more.
    /// </summary>
    private static Dictionary<string, object?> State(Element element, Dictionary<string, object?> row)
    {
        var state = new Dictionary<string, object?>
        {
            ["uid"] = element.UniqueId,
            ["name"] = element.Name,
            ["category_id"] = Ids.Val(element.Category?.Id),
            ["category_name"] = element.Category?.Name,
            ["type_id"] = Ids.Val(element.GetTypeId()),
            ["group_id"] = Ids.Val(element.GroupId),
            ["design_option_id"] = Ids.Val(element.DesignOption?.Id),
            ["owner_view_id"] = Ids.Val(element.OwnerViewId),
            ["pinned"] = element.Pinned,
            ["class"] = element.GetType().FullName,
        };
        // The row's change is the proposal dictionary built by Proposal.
        var change = (Dictionary<string, object?>)row["change"]!;
        if ((string)change["kind"]! == "text")
        {
            var parameter = ParameterFor(element, change);
            state["parameter_id"] = Ids.Val(parameter.Id);
            state["storage"] = parameter.StorageType.ToString();
            state["readonly"] = parameter.IsReadOnly;
            state["value"] = parameter.AsString();
        }
        return state;
    }

    /// <summary>
    /// Returns null when the parameter is missing, read-only, or propose declines. Callers then try
    /// the next name, but non-string storage throws and aborts the whole preparation.
    /// </summary>
    private static Dictionary<string, object?>? TextChange(Element element, string? name, BuiltInParameter? bip, Func<string?, string?> propose)
    {
        var parameter = bip is null ? Named(element, name!) : element.get_Parameter(bip.Value);
        if (parameter is null || parameter.IsReadOnly) return null;
        if (parameter.StorageType != StorageType.String) throw new InvalidOperationException("The source correction requires a string parameter.");
        var old = parameter.AsString();
        var next = propose(old);
        if (next is null) return null;
        var result = new Dictionary<string, object?>
        {
            ["kind"] = "text",
            ["parameter_id"] = Ids.Val(parameter.Id),
            ["parameter_name"] = name ?? parameter.Definition.Name,
            ["old_value"] = old,
            ["new_value"] = next,
        };
        // Recording the built-in id makes ParameterFor resolve by it instead of by name.
        if (bip is not null) result["bip"] = (int)bip.Value;
        return result;
    }

    private static Dictionary<string, object?>? Proposal(Element element, string engine, Dictionary<string, object?>? candidate)
    {
        if (engine == "link_coordination_audit")
        {
            // Only unpinned link instances qualify, and the change sets Pinned from false to true.
            if (element is not RevitLinkInstance || element.Pinned) return null;
            return new() { ["kind"] = "pinned", ["old_value"] = false, ["new_value"] = true };
        }

        if (engine == "ifc_cobie_export_readiness")
        {
            var target = EnterpriseEvidenceStampRules.IfcClass(element.Category?.Name);
            if (target is null) return null;
            foreach (var name in new[] { "IfcExportAs", "Export to IFC As" })
            {
                // Only an empty or whitespace value gets the mapped class. A filled value returns
                // null, so the next parameter name is tried.
                var result = TextChange(element, name, null, old => string.IsNullOrWhiteSpace(old) ? target : null);
                if (result is not null) return result;
            }
            return null;
        }

        if (engine == "beps_iso19650_cde_naming_audit")
        {
            foreach (var name in new[] { "Suitability", "CDE Suitability", "Status" })
            {
                // Always proposes "S0". Prepare later drops targets that already hold "S0" because
                // old and new are equal.
                var result = TextChange(element, name, null, _ => "S0");
                if (result is not null) return result;
            }
            return null;
        }

        if (engine == "rebar_concrete_cover_congestion_audit")
        {
            // The candidate is present here because this engine's targets are exactly its
            // candidate ids.
            var value = Convert.ToDouble(candidate!["recommended_cover_mm"], CultureInfo.InvariantCulture);
            var number = EnterpriseEvidenceStampRules.FormatCoverNumber(value);
            return TextChange(
                element,
                "Comments",
                null,
                _ => "[MODEL REQUIREMENT] Min Cover: " + number + "mm");
        }

        if (engine == "boq_cost_code_reconciliation_audit")
        {
            var code = Get(candidate!, "suggested_cost_code");
            // When the audit suggests no usable code, the element gets no change.
            if (!PyText.Truthy(code)) return null;
            foreach (var name in new[] { "Assembly Code", "OmniClass Number", "Keynote", "Comments" })
            {
                var result = TextChange(element, name, null, _ => PyText.Str(code));
                if (result is not null) return result;
            }
            return null;
        }

        // The remaining engines stamp comments. The inputs for the stamp rule are computed once,
        // here.
        string text = SelectorText(element, engine);
        double area = (element as Room)?.Area ?? 0;
        int open = engine == "mep_system_connectivity_audit"
            ? EnterpriseCollectors.InspectMepConnectors(element).Item2
            : 0;
        // Three engines write instance comments and the acoustic engine writes type comments, both
        // by built-in id. Every other engine looks up "Comments" by name.
        BuiltInParameter? bip = engine == "seismic_bracing_nonstructural_audit" || engine == "fm_asset_barcode_preventive_maintenance_audit" || engine == "commissioning_cx_ist_handover_audit"
            ? BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS
            : engine == "acoustic_thermal_envelope_audit"
                ? BuiltInParameter.ALL_MODEL_TYPE_COMMENTS
                : null;
        string? parameterName = bip is null ? "Comments" : null;
        return TextChange(element, parameterName, bip, old => EnterpriseEvidenceStampRules.Propose(engine, Ids.Val(element.Id), old, text, area, open));
    }

    /// <summary>
    /// Targets in id order: an audit-candidate engine corrects only its candidates; a stamp engine
    /// takes the elements its audit flagged, and Proposal decides which of them apply.
    /// </summary>
    private static List<Element> Collect(Document doc, string engine, Dictionary<long, Dictionary<string, object?>> candidates)
    {
        // Stamp engines run their audit here with no id limit. Candidate engines reuse the ids
        // Candidates already collected.
        IEnumerable<long> ids = AuditKeys.ContainsKey(engine)
            ? candidates.Keys
            : EnterpriseOrchestrationRules.ExtractReportElementIds((Dictionary<string, object>)EnterpriseAuditService.RunSingle(doc, engine)["raw_report"]!, int.MaxValue);
        // Ids that no longer resolve to an element are dropped silently, and sorting gives a
        // stable row order.
        return ids.Distinct().OrderBy(id => id).Select(id => doc.GetElement(Ids.Create(id))).Where(e => e is not null).ToList();
    }

    public static ReviewedEvidenceRemediation Prepare(Document doc, string engineId)
    {
        // Rejects null, invalid and read-only documents before any audit is run.
        if (doc is null || !doc.IsValidObject || doc.IsReadOnly) throw new InvalidOperationException("An editable source document is required.");
        if (!TransactionNames.ContainsKey(engineId)) throw new ArgumentException("Unsupported source correction: " + engineId);
        var candidates = Candidates(doc, engineId);
        var rows = new List<Dictionary<string, object?>>();
        var states = new Dictionary<long, string>();
        var sourceStates = new Dictionary<long, string>();
        foreach (var element in Collect(doc, engineId, candidates))
        {
            long id = Ids.Val(element.Id);
            var proposal = Proposal(element, engineId, candidates.TryGetValue(id, out var candidate) ? candidate : null);
            // No-op proposals are skipped. For example, old "S0" and new "S0" compare equal, so no
            // row is created.
            if (proposal is null || Equals(proposal["old_value"], proposal["new_value"])) continue;
            var row = new Dictionary<string, object?>
            {
                ["element_id"] = id,
                ["unique_id"] = element.UniqueId,
                ["name"] = element.Name,
                ["engine_id"] = engineId,
                ["old_value"] = proposal["old_value"],
                ["new_value"] = proposal["new_value"],
                ["change"] = proposal,
            };
            rows.Add(row);
            // Both snapshots are taken as the row is created. Execute will require them to match
            // before it writes.
            states[id] = Canonical(State(element, row));
            sourceStates[id] = Canonical(SourceState(element, engineId, candidates));
        }
        return new(doc, engineId, rows, states, sourceStates);
    }

    public static Dictionary<string, object?> Execute(Document doc, ReviewedEvidenceRemediation review, IEnumerable<long>? selectedIds = null)
    {
        if (!Equals(doc, review.Document) || !doc.IsValidObject || doc.IsReadOnly)
            throw new InvalidOperationException("The original reviewed document changed or is read-only.");
        // A null selection means every reviewed target. An empty one yields no rows, no
        // transaction and a zero count.
        var selected = selectedIds is null ? new HashSet<long>(review.States.Keys) : new(selectedIds);
        // Ids outside the review are rejected instead of being ignored.
        if (selected.Any(id => !review.States.ContainsKey(id)))
            throw new ArgumentException("Selection contains an unreviewed correction target.");
        var rows = review.Rows.Where(row => selected.Contains(Ids.Val(row["element_id"]))).ToList();
        // The audit is run again so that each candidate in SourceState reflects the current
        // report.
        var candidates = rows.Count == 0 ? new Dictionary<long, Dictionary<string, object?>>() : Candidates(doc, review.EngineId);
        var expected = new Dictionary<long, string>();
        var expectedSources = new Dictionary<long, string>();
        foreach (var row in rows)
        {
            long id = Ids.Val(row["element_id"]);
            var element = doc.GetElement(Ids.Create(id)) ?? throw new InvalidOperationException("A reviewed element is missing.");
            var state = State(element, row);
            // Any drift in element, parameter or eligibility inputs aborts before the transaction
            // starts.
            if (Canonical(state) != review.States[id] || Canonical(SourceState(element, review.EngineId, candidates)) != review.SourceStates[id])
                throw new InvalidOperationException("The reviewed target, parameter, or source eligibility changed. Review the correction again.");
            var change = (Dictionary<string, object?>)row["change"]!;
            // Builds the expected post-change state: Pinned becomes true, or the value becomes the
            // new text.
            state[(string)change["kind"]! == "pinned" ? "pinned" : "value"] = change["new_value"];
            expected[id] = Canonical(state);
            var sourceState = SourceState(element, review.EngineId, candidates);
            // If the written parameter is also a selector, its recorded text becomes the new value
            // and has_value becomes true. Its formatted entry stays null because the parameter has
            // string storage.
            if ((string)change["kind"]! == "text")
                foreach (var selector in (List<Dictionary<string, object?>>)sourceState["selectors"]!)
                    if (Ids.Val(selector["id"]) == Ids.Val(change["parameter_id"]))
                    {
                        selector["text"] = change["new_value"];
                        selector["has_value"] = true;
                    }
            expectedSources[id] = Canonical(sourceState);
        }
        // The first callback writes the changes. The second recomputes every snapshot and throws
        // on any mismatch.
        if (rows.Count > 0) Transactions.ExecuteChecked(doc, TransactionNames[review.EngineId],
            () => { foreach (var row in rows) {
                var element = doc.GetElement(Ids.Create(Ids.Val(row["element_id"]))) ?? throw new InvalidOperationException("A reviewed target disappeared.");
                var change = (Dictionary<string, object?>)row["change"]!;
                if ((string)change["kind"]! == "pinned") { element.Pinned = true; continue; }
                var parameter = ParameterFor(element, change);
                // A false result from Set is treated as a rejection and throws like the other
                // checks.
                if (parameter.IsReadOnly || parameter.StorageType != StorageType.String || !parameter.Set((string)change["new_value"]!)) throw new InvalidOperationException("Revit rejected a reviewed text correction.");
            } },
            () => { foreach (var row in rows) {
                long id = Ids.Val(row["element_id"]);
                var element = doc.GetElement(Ids.Create(id));
                // The comparison reuses the candidates fetched before the transaction, so only
                // changes made inside it show up here.
                if (element is null || Canonical(State(element, row)) != expected[id] || Canonical(SourceState(element, review.EngineId, candidates)) != expectedSources[id]) throw new InvalidOperationException("The reviewed correction was not retained exactly; the operation was rolled back.");
            } return true; });
        var ids = rows.Select(row => Ids.Val(row["element_id"])).ToList();
        // The result key depends on the engine. For example, link pinning returns "pinned_count"
        // and "pinned_ids", and most engines use "updated".
        string key = review.EngineId == "link_coordination_audit" ? "pinned" : review.EngineId == "beps_iso19650_cde_naming_audit" ? "stamped" : "updated";
        var result = new Dictionary<string, object?> { [key + "_count"] = ids.Count, [key + "_ids"] = ids };
        // Only these two engines add a status entry.
        if (review.EngineId == "ifc_cobie_export_readiness" || review.EngineId == "beps_iso19650_cde_naming_audit") result["status"] = "ok";
        return result;
    }
}
