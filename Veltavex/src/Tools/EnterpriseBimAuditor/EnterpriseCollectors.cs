/*
 * Gathers Revit model data into plain dictionaries and evidence collections, which separate rule
 * classes then score. The aggregate audits run other engines by id through the audit service and
 * unwrap each child's raw report. They fold every child's data status into their own, so a single
 * PARTIAL or UNVERIFIABLE child marks the rollup PARTIAL. The direct audits walk element
 * collectors and read parameters, connectors, bounding boxes or transforms, then hand the rows to
 * a rule class. Many reads are wrapped so that a failing value becomes null or a skipped row. The
 * Collect-based methods pass a per-element lambda to the model reader and return the evidence it
 * builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static partial class EnterpriseCollectors
{
    /// <summary>
    /// Runs one engine and returns its native report dictionary. An envelope whose ok flag is false
    /// becomes an InvalidOperationException with the engine id and error text. Neither aggregate
    /// audit catches it, so one failing child aborts the whole rollup.
    /// </summary>
    private static Dictionary<string, object?> RunAggregateChild(Document doc, string id)
    {
        // Child reports are returned as full audit envelopes; unwrap the native report.
        var envelope = EnterpriseAuditService.RunSingle(doc, id);
        if (!EnterpriseEvidence.B(EnterpriseEvidence.Get(envelope, "ok")))
            throw new InvalidOperationException(id + ": " + EnterpriseEvidence.S(EnterpriseEvidence.Get(envelope, "error")));
        return (Dictionary<string, object?>)envelope["raw_report"]!;
    }

    public static Dictionary<string, object?> AuditBepScorecard(Document doc)
    {
        // Each topic maps to the engine ids whose scores form that topic's list, in the order
        // given here. Every listed engine is run once per scorecard.
        var categoryMap = new Dictionary<string, string[]>
        {
            ["georeferencing_and_datums"] = ["site_coordinate_survey_audit", "rebar_concrete_cover_congestion_audit"],
            ["information_container_naming"] = ["beps_iso19650_cde_naming_audit"],
            ["clash_and_spatial_coordination"] = ["clash_avoidance_spatial_index", "mep_system_connectivity_audit", "elevator_shaft_core_coordination_audit"],
            ["life_safety_and_accessibility"] = ["accessibility_ada_clearance_audit", "fire_damper_smoke_compartment_audit"],
            ["sustainability_and_envelope"] = ["embodied_carbon_lca_calculator", "energy_daylight_glazing_audit", "room_acoustics_rt60_sabine_audit"],
            ["deliverable_and_handover_data"] = ["ifc_cobie_export_readiness", "boq_cost_code_reconciliation_audit", "titleblock_sheet_margin_audit"],
        };

        var scoresByTopic = new Dictionary<string, object?>();
        // Set when any child reports UNVERIFIABLE or PARTIAL data. It is checked only after
        // Compute so that it can override the computed status.
        var anyIncomplete = false;
        foreach (var topic in categoryMap)
        {
            var scores = new List<double>();
            foreach (var engineId in topic.Value)
            {
                var childReport = RunAggregateChild(doc, engineId);
                var childStatus = EnterpriseEvidence.S(EnterpriseEvidence.Get(childReport, "data_status"));
                if (childStatus is "UNVERIFIABLE" or "PARTIAL") anyIncomplete = true;

                // The score is the first key present among readiness_score, health_score and
                // score, and 100 if none is present. For example, a report with health_score 72
                // and no readiness_score contributes 72.
                double childScore = 100.0;
                foreach (var key in new[] { "readiness_score", "health_score", "score" })
                {
                    if (EnterpriseEvidence.Get(childReport, key) is not null)
                    {
                        childScore = EnterpriseEvidence.N(childReport![key]);
                        break;
                    }
                }
                scores.Add(childScore);
            }
            scoresByTopic[topic.Key] = scores;
        }

        // Compute receives topic names mapped to lists of doubles, plus the target level string.
        var report = EnterpriseBepRules.Compute(scoresByTopic, "LOD_350_TECHNICAL_DESIGN");
        // Incomplete child data replaces both status and certification_status after scoring.
        // Markdown is rendered afterwards, so the text reflects the override.
        if (anyIncomplete)
        {
            report["data_status"] = "PARTIAL";
            report["status"] = report["certification_status"] = "MISSING_MODEL_DATA";
        }
        report["markdown"] = EnterpriseBepRules.Markdown(report);
        return report;
    }

    public static Dictionary<string, object?> AuditWave9To12(Document doc)
    {
        var engineReports = new Dictionary<string, object?>();
        // Runs every catalog engine from wave 9 onward except the registry engine, keyed by engine
        // id. Any child failure throws out of this method.
        foreach (var engine in EnterpriseRollupRules.Engines().Where(e => EnterpriseEvidence.N(e["wave"]) >= 9 && EnterpriseEvidence.S(e["engine_id"]) != "enterprise_55_engine_registry"))
        {
            var engineId = EnterpriseEvidence.S(engine["engine_id"]);
            engineReports[engineId] = RunAggregateChild(doc, engineId);
        }

        var summary = EnterpriseRollupRules.Summary();
        var health = EnterpriseRollupRules.Health(engineReports);
        // Failures are catalog engine ids, across all waves, that have no bound native collector,
        // not only the engines run above.
        var failures = EnterpriseRollupRules.Engines().Select(e => EnterpriseEvidence.S(e["engine_id"])).Where(id => !EnterpriseAuditService.BoundEngineIds.Contains(id)).ToList();
        // The totals use a fixed catalog size of 60. Two unbound engines give
        // native_collector_count 58, failure_count 2 and ok false.
        var importVerification = new Dictionary<string, object?>
        {
            ["ok"] = failures.Count == 0,
            ["total_catalog_engines"] = 60,
            ["native_collector_count"] = 60 - failures.Count,
            ["failure_count"] = failures.Count,
            ["failures"] = failures,
            ["runtime"] = "native_csharp",
        };

        // An engine counts as incomplete when its report's data_status is UNVERIFIABLE or PARTIAL;
        // the ids are kept for the output.
        var incompleteIds = engineReports
            .Where(p =>
            {
                var status = EnterpriseEvidence.S(EnterpriseEvidence.Get(EnterprisePortfolioRules.Dict(p.Value), "data_status"));
                return status is "UNVERIFIABLE" or "PARTIAL";
            })
            .Select(p => p.Key)
            .ToList();
        var dataStatus = incompleteIds.Count > 0 ? "PARTIAL" : "VERIFIED";

        return new Dictionary<string, object?>
        {
            ["status"] = dataStatus != "VERIFIED" ? dataStatus : (failures.Count == 0 ? "healthy" : "critical"),
            ["data_status"] = dataStatus,
            ["incomplete_engine_ids"] = incompleteIds,
            ["readiness_score"] = health["overall_score"],
            ["registry_summary"] = summary,
            ["import_verification"] = importVerification,
            ["portfolio_health"] = health,
            ["engine_reports"] = engineReports,
            ["markdown"] = EnterpriseRollupRules.Markdown(summary, health),
        };
    }
    
    /// <summary>
    /// Lists text notes and independent tags, across the whole document or only those visible in
    /// the given view, as rows with text, orphan flag and plan extents in feet.
    /// </summary>
    public static Dictionary<string, object?> AuditAnnotations(Document doc, View? view = null)
    {
        var rows = new List<Dictionary<string, object?>>();
        var elements = new List<Element>();
        var classes = new[] { typeof(TextNote), typeof(IndependentTag) };
        foreach (var type in classes)
        {
            // A fresh collector is built per class because OfClass narrows the collector it is
            // called on.
            using var collector = view is null ? new FilteredElementCollector(doc) : new FilteredElementCollector(doc, view.Id);
            elements.AddRange(collector.OfClass(type).ToElements());
        }
        foreach (var element in elements)
        {
            var isTag = element is IndependentTag;
            // Text is the note's text, or for a tag its distinct host element ids sorted and
            // joined with commas; tagged ids 12, 5, 12 give "5,12". A failed read gives an empty
            // string.
            var text = EnterpriseModelReader.Attempt(() =>
            {
                if (element is TextNote note)
                    return note.Text;
                var tag = (IndependentTag)element;
                var tagged = new HashSet<long>(tag.GetTaggedElementIds().Select(item => item.HostElementId.Value));
                return string.Join(",", tagged.OrderBy(item => item));
            }) is string value ? value.Trim() : "";
            double[]? boxMin = null; double[]? boxMax = null; double[]? point = null;
            // The bounding box is taken in the given view, or in model space when view is null.
            // Its centre becomes the position.
            using (var box = EnterpriseModelReader.Attempt(() => element.get_BoundingBox(view)))
            {
                if (box is not null)
                {
                    // A box from (0,0) to (4,2) gives position (2,1).
                    boxMin = [box.Min.X, box.Min.Y]; boxMax = [box.Max.X, box.Max.Y]; point = [(boxMin[0] + boxMax[0]) * 0.5, (boxMin[1] + boxMax[1]) * 0.5];
                }
                else if (EnterpriseModelReader.Attempt(() => ((LocationPoint)((Element)element).Location).Point) is XYZ p)
                { boxMin = [p.X - 0.5, p.Y - 0.15]; boxMax = [p.X + 0.5, p.Y + 0.15]; point = [p.X, p.Y]; }
                // is_orphaned can be true only for tags whose tagged-element list is empty.
                rows.Add(new Dictionary<string, object?> { ["element_id"] = Ids.Val(element.Id), ["annotation_type"] = isTag ? "IndependentTag" : "TextNote", ["text"] = text, ["is_orphaned"] = isTag && EnterpriseModelReader.Attempt(() => ((IndependentTag)element).GetTaggedElementIds().Count == 0), ["box_min_ft"] = boxMin, ["box_max_ft"] = boxMax, ["position_ft"] = point });
            }
        }
        return EnterpriseAnnotationRules.Summarize(rows);
    }
    
    /// <summary>
    /// Collects one row per MEP element with system parameters and connector counts, capped at 400
    /// rows in total, and evaluates them together.
    /// </summary>
    public static Dictionary<string, object?> AuditMepConnectivity(Document doc)
    {
        var systems = new List<Dictionary<string, object?>>();
        var categories = new[] { "OST_DuctCurves", "OST_PipeCurves", "OST_Conduit", "OST_CableTray", "OST_MechanicalEquipment", "OST_PlumbingFixtures", "OST_DuctTerminal" };
        foreach (var category in categories)
        {
            // A failure inside one category drops that category's remaining elements but keeps
            // rows already added and moves on to the next category.
            try
            {
                foreach (var element in EnterpriseModelReader.Elements(doc, new[] { category }))
                {
                    // The cap is rechecked in every category, so once 400 rows exist, later
                    // categories add nothing.
                    if (systems.Count >= 400) break;
                    // Reads the first parameter with that name as trimmed text. It returns empty
                    // when the parameter is missing, has no value or throws.
                    string Text(string name) { try { return element.GetParameters(name).FirstOrDefault() is { HasValue: true } p ? (p.AsString() ?? "").Trim() : ""; } catch { return ""; } }
                    var (total, open) = InspectMepConnectors(element);
                    systems.Add(EnterpriseMepConnectivityRules.Normalize(new Dictionary<string, object?>
                    {
                        ["element_id"] = Ids.Val(element.Id),
                        ["name"] = (element.Name ?? "").Trim(),
                        ["category_name"] = (element.Category?.Name ?? category).Trim(),
                        ["system_name"] = Text("System Name"),
                        ["system_classification"] = Text("System Classification"),
                        ["total_connector_count"] = total,
                        ["open_connector_count"] = open,
                    }));
                }
            }
            catch {}
        }
        return EnterpriseMepConnectivityRules.Evaluate(systems, true, true);
    }

    /// <summary>
    /// Counts connectors from an MEP curve's manager or a family instance's MEP model manager;
    /// other elements give (0, 0). A connector whose IsConnected check throws is counted in total
    /// but not as open. Any other failure returns the counts reached so far.
    /// </summary>
    internal static (int Total, int Open) InspectMepConnectors(Element element)
    {
        int total = 0, open = 0;
        try
        {
            ConnectorManager? manager = element is MEPCurve curve
                ? curve.ConnectorManager
                : (element as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (manager is not null)
                foreach (Connector connector in manager.Connectors)
                {
                    total++;
                    try { if (!connector.IsConnected) open++; } catch { }
                }
        }
        catch { }
        return (total, open);
    }
    
    public static Dictionary<string, object?> AuditAcousticThermal(Document doc)
    {
        var assemblies = new List<Dictionary<string, object?>>();
        var queries = new (string Category, Type Type)[] { ("Walls", typeof(WallType)), ("Roofs", typeof(RoofType)) };
        foreach (var query in queries)
        {
            // Reads wall and roof types. A type is exterior when its function parameter is set to
            // 1. Thermal values come through reflection on a parameterless GetThermalProperties,
            // and a missing property reads as 0. The STC rating is the first named parameter with
            // a value, as a string when non-empty, else its integer. A failing type is skipped,
            // and a failing collector skips the whole category.
            try { using var c = new FilteredElementCollector(doc); foreach (var e in c.OfClass(query.Type)) try { var isExterior = e.get_Parameter(BuiltInParameter.FUNCTION_PARAM)?.HasValue == true && e.get_Parameter(BuiltInParameter.FUNCTION_PARAM)!.AsInteger() == 1; double? r = null, u = null; try { var m = e.GetType().GetMethod("GetThermalProperties", Type.EmptyTypes)?.Invoke(e, null); if (m is not null) { r = Convert.ToDouble(m.GetType().GetProperty("ThermalResistance")?.GetValue(m) ?? 0); u = Convert.ToDouble(m.GetType().GetProperty("HeatTransferCoefficient")?.GetValue(m) ?? 0); (m as IDisposable)?.Dispose(); } } catch { } object? stc = null; foreach (var name in new[] { "STC", "Acoustic Rating", "Sound Transmission Class", "Ses Yalıtımı" }) try { if (e.GetParameters(name).FirstOrDefault() is { HasValue: true } p) { var s = p.AsString() ?? ""; stc = s.Length > 0 ? s : p.AsInteger(); break; } } catch { } assemblies.Add(new Dictionary<string, object?> { ["element_id"] = Ids.Val(e.Id), ["category"] = query.Category, ["type_name"] = string.IsNullOrEmpty(e.Name) ? "Type" : e.Name, ["is_exterior"] = isExterior, ["r_value"] = r, ["u_value"] = u, ["stc_rating"] = stc }); } catch { } } catch { }
        }
        return EnterpriseAcousticThermalRules.Audit(assemblies, 2, 40);
    }

    /// <summary>
    /// Builds one item per shared parameter element, flagging how many categories it is bound to
    /// and whether any schedule field uses it. Any exception stops collection and records an error,
    /// keeping items already added.
    /// </summary>
    public static EvidenceCollection CollectSharedParameters(Document doc)
    {
        var evidence = new EvidenceCollection();
        try
        {
            var scheduleIds = new HashSet<long>();
            // Gathers the parameter id of every field in every schedule so each shared parameter
            // can be looked up in one set probe.
            foreach (var schedule in EnterpriseModelReader.Elements(doc, null, typeof(ViewSchedule)).Cast<ViewSchedule>())
            {
                var definition = schedule.Definition;
                for (var index = 0; index < definition.GetFieldCount(); index++)
                    using (var field = definition.GetField(index))
                        scheduleIds.Add(Ids.Val(field.ParameterId));
            }

            var boundCategories = new Dictionary<long, int>();
            // The iterator is disposed in the finally block even when binding enumeration throws.
            var iterator = doc.ParameterBindings.ForwardIterator();
            try
            {
                iterator.Reset();
                while (iterator.MoveNext())
                    if (iterator.Key is InternalDefinition internalDefinition &&
                        iterator.Current is ElementBinding binding)
                        boundCategories[Ids.Val(internalDefinition.Id)] = binding.Categories.Size;
            }
            finally { (iterator as IDisposable)?.Dispose(); }

            foreach (var parameter in EnterpriseModelReader.Elements(doc, null, typeof(SharedParameterElement)).Cast<SharedParameterElement>())
            {
                var item = EnterpriseModelReader.Identity(parameter);
                // Matching relies on the parameter element's id value equalling both the schedule
                // field's ParameterId and the binding definition's id.
                var id = Ids.Val(parameter.Id);
                item["guid_value"] = parameter.GuidValue.ToString();
                item["bound_category_count"] = boundCategories.TryGetValue(id, out var count) ? count : 0;
                item["used_in_schedules"] = scheduleIds.Contains(id);
                evidence.Add(item);
            }
        }
        catch (Exception ex) { evidence.Errors.Add("Shared parameter collection: " + ex.Message); }
        return evidence;
    }

    /// <summary>
    /// Reads every sheet as an information container, with its sheet number as container id plus
    /// suitability and revision text.
    /// </summary>
    public static EvidenceCollection CollectIso19650(Document doc) =>
        EnterpriseModelReader.Collect(doc, Array.Empty<string>(), (d, e) =>
        {
            var item = EnterpriseModelReader.Identity(e);
            item["container_id"] = ((ViewSheet)e).SheetNumber;
            item["suitability_code"] = EnterpriseModelReader.Text(d, e, ["Suitability", "CDE Suitability", "ISO19650_Status"]);
            item["revision_code"] = EnterpriseModelReader.Text(d, e, ["ISO19650_Revision", "Current Revision"], new[] { "SHEET_CURRENT_REVISION" });
            return item;
        }, typeof(ViewSheet));

    public static EvidenceCollection CollectBoq(Document doc) =>
        EnterpriseModelReader.Collect(doc, new[] { "OST_Walls", "OST_Floors", "OST_Roofs", "OST_StructuralColumns", "OST_StructuralFraming" }, (d, e) =>
        {
            var item = EnterpriseModelReader.Identity(e);
            // The cost code comes from the named parameters or the listed classification
            // built-ins.
            item["cost_code"] = EnterpriseModelReader.Text(d, e, ["Cost Code", "Assembly Code"], new[] { "ASSEMBLY_CODE", "CLASSIFICATION_CODE", "UNIFORMAT_CODE", "OMNICLASS_CODE", "KEYNOTE_PARAM" });
            item["unit_cost"] = EnterpriseModelReader.Numeric(d, e, ["Cost"], new[] { "ALL_MODEL_COST" });
            item["net_quantity"] = null;
            item["unit_of_measure"] = null;
            // Quantity takes the first non-null of volume in m3, area in m2 and length in m. A
            // wall with both volume and area reports m3. If none is readable, both fields stay
            // null.
            foreach (var query in new[] { ("HOST_VOLUME_COMPUTED", UnitTypeId.CubicMeters, "m3"), ("HOST_AREA_COMPUTED", UnitTypeId.SquareMeters, "m2"), ("CURVE_ELEM_LENGTH", UnitTypeId.Meters, "m") })
            {
                var value = EnterpriseModelReader.Numeric(d, e, Array.Empty<string>(), new[] { query.Item1 }, query.Item2);
                if (value is not null) { item["net_quantity"] = value; item["unit_of_measure"] = query.Item3; break; }
            }
            item["target_cost_code"] = EnterpriseModelReader.Text(d, e, ["Target Cost Code", "Suggested Cost Code"]);
            return item;
        });

    public static EvidenceCollection CollectKeynotes(Document doc) =>
        EnterpriseModelReader.Collect(doc, new[] { "OST_Walls", "OST_Floors", "OST_Roofs", "OST_Ceilings", "OST_Doors", "OST_Windows" }, (d, e) =>
        {
            var item = EnterpriseModelReader.Identity(e);
            item["keynote"] = EnterpriseModelReader.Text(d, e, ["Keynote"], new[] { "KEYNOTE_PARAM" });
            // No keynote table is read, so a keynote counts as existing when its value is set.
            item["keynote_exists"] = item["keynote"] != null;
            item["specification_section"] = EnterpriseModelReader.Text(d, e, ["Specification Section", "Spec Section"]);
            return item;
        });

    public static EvidenceCollection CollectCommissioning(Document doc) =>
        EnterpriseModelReader.Collect(doc, new[] { "OST_MechanicalEquipment", "OST_ElectricalEquipment" }, (d, e) =>
        {
            var item = EnterpriseModelReader.Identity(e);
            // Each of the five commissioning stages is a yes/no value read from its two
            // alternative parameter names.
            foreach (var pair in new[] { ("fat_completed", "Cx_FAT", "FAT Completed"), ("sat_completed", "Cx_SAT", "SAT Completed"), ("pfc_completed", "Cx_PFC", "PFC Completed"), ("fpt_completed", "Cx_FPT", "FPT Completed"), ("ist_completed", "Cx_IST", "IST Completed") })
                item[pair.Item1] = EnterpriseModelReader.YesNo(d, e, new[] { pair.Item2, pair.Item3 });
            item["om_manual_url"] = EnterpriseModelReader.Text(d, e, new[] { "O&M Manual URL" }, new[] { "ALL_MODEL_URL" });
            item["open_cat_a_snags"] = EnterpriseModelReader.Numeric(d, e, new[] { "Cx_OpenCatA", "Open Category A Snags" });
            item["tab_tolerance_pct"] = EnterpriseModelReader.Numeric(d, e, new[] { "Cx_TAB_Deviation_Percent" });
            return item;
        });

    public static EvidenceCollection CollectLinks(Document doc) =>
        EnterpriseModelReader.Collect(doc, Array.Empty<string>(), (d, e) =>
        {
            var link = (RevitLinkInstance)e;
            var item = EnterpriseModelReader.Identity(link);
            // The same identity values are copied under the link-specific key names.
            item["instance_id"] = item["element_id"];
            item["link_name"] = item["name"];
            item["is_loaded"] = EnterpriseModelReader.Attempt<bool?>(() => link.GetLinkDocument() is not null);
            item["is_pinned"] = EnterpriseModelReader.Attempt<bool?>(() => link.Pinned);
            var type = EnterpriseModelReader.ElementType(d, link) as RevitLinkType;
            item["is_nested_link"] = type is not null ? EnterpriseModelReader.Attempt<bool?>(() => type.IsNestedLink) : null;
            item["type_id"] = Ids.Val(type?.Id, 0);
            // These keys are preset to null so they are present even when no transform can be
            // read.
            foreach (var key in new[] { "has_reflection", "has_non_conformal_transform", "transform_readable", "origin_x_mm", "origin_y_mm", "origin_z_mm" })
                item[key] = null;
            // The total transform is preferred, with the link's own transform as a fallback when
            // it is unreadable.
            using var transform = EnterpriseModelReader.Attempt(() => link.GetTotalTransform()) ?? EnterpriseModelReader.Attempt(() => link.GetTransform());
            if (transform is not null)
            {
                var origin = transform.Origin;
                // Origins are converted from feet to millimetres at 304.8 mm per foot, so an X of
                // 10 ft becomes 3048 mm.
                item["origin_x_mm"] = origin.X * 304.8;
                item["origin_y_mm"] = origin.Y * 304.8;
                item["origin_z_mm"] = origin.Z * 304.8;
                item["transform_readable"] = true;
                item["has_reflection"] = transform.HasReflection;
                item["has_non_conformal_transform"] = !transform.IsConformal;
            }
            // load_status stays null when whether the link is loaded could not be determined.
            item["load_status"] = item["is_loaded"] is bool loaded ? (loaded ? "Loaded" : "Unloaded") : null;
            return item;
        }, typeof(RevitLinkInstance));

    /// <summary>
    /// Collects the ids of views placed on sheets through viewports, skipping ids that are
    /// unreadable or not positive. Any failure returns the ids gathered so far.
    /// </summary>
    private static HashSet<long> DeliverySheetViews(Document doc)
    {
        var ids = new HashSet<long>();
        try
        {
            using var viewports = new FilteredElementCollector(doc);
            foreach (Viewport viewport in viewports.OfClass(typeof(Viewport)))
            {
                var value = Ids.SafeValue(viewport.ViewId, 0);
                if (value > 0) ids.Add(value);
            }
        }
        catch (System.Exception) { }
        return ids;
    }
}
