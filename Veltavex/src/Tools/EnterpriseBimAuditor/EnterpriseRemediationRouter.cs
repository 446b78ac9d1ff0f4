/*
 * Routes a remediation engine id to the service that plans fixes for it, and wraps the plan as a
 * reviewed operation. Each branch prepares a plan against the document and exposes its rows for
 * review. It captures the document and that same plan in an execute callback, so execution later
 * acts on rows chosen from what was previewed. Ids are tested in a fixed order and the first
 * matching family wins. Ids that no branch handles are looked up in the engine catalog only to
 * pick which exception to throw.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Veltavex.Tools.ModelHealthAuditor;
using ShCorePy = Veltavex.Shared.Core.PyText;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static class EnterpriseRemediationRouter
{
    /// <summary>
    /// Rebuilt on every read as the union of each family's engine ids plus the ids handled by
    /// literal branches in Prepare; ordinal de-duplication means an id listed by two families
    /// appears once.
    /// </summary>
    public static IReadOnlyCollection<string> BoundEngineIds =>
        EnterpriseGeometryRemediation.EngineIds
            .Concat(EnterpriseDeliveryRemediation.EngineIds)
            .Concat(EnterpriseMiscRemediation.EngineIds)
            .Concat(EnterpriseEvidenceRemediation.EngineIds)
            .Concat(new[] { "room_sync_planner", "spatial_3d_readiness", "material_governance", "typography_audit", "dimension_chain_audit", "warning_clustering_root_cause", "phase_demolition_audit", "template_compliance", "parameter_matrix_audit", "sheet_viewport_audit", "wall_coordination_audit", "wall_elevation_planner", "penetration_clearance_audit", "remediation_planner" })
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Because families are checked in this order, an id present in two EngineIds sets goes to
    /// whichever branch comes first, for example evidence before misc or geometry.
    /// </summary>
    public static EnterpriseReviewedOperation Prepare(Document doc, string id)
    {
        if (id is "remediation_planner" or "underlay_view_prep")
        {
            // underlay_view_prep reuses the document remediation planner with a preview config
            // that enables only underlay clearing, while remediation_planner passes null and runs
            // with the service's own step settings.
            var preview = id == "underlay_view_prep"
                ? new Dictionary<string, object?> { ["enable_delete_unplaced_rooms"] = false, ["enable_clear_underlays"] = true, ["enable_stagger_dimensions"] = false, ["enable_populate_marks"] = false }
                : null;
            var plan = DocumentRemediationService.Prepare(doc, doc.ActiveView, preview, null);
            var rows = new List<Dictionary<string, object?>>();
            // Only steps whose enabled value is truthy contribute, and their preview_items are
            // flattened into one list; each row is copied into a new dictionary rather than handed
            // out as the plan's own object.
            foreach (var step in ModelHealthSession.Rows(plan.Plan["steps"]).Where(s => s.TryGetValue("enabled", out var e) && ShCorePy.Truthy(e)))
                foreach (var item in ModelHealthSession.Rows(step.TryGetValue("preview_items", out var p) ? p : null))
                    rows.Add(item.ToDictionary(kv => kv.Key, kv => kv.Value));
            // On execute, the selected rows are mapped back to targets in the captured plan before
            // running, and the service result is copied into a plain dictionary.
            return new EnterpriseReviewedOperation(id, rows, selected =>
                DocumentRemediationService.Execute(doc, DocumentRemediationService.SelectTargets(plan, selected), false).ToDictionary(kv => kv.Key, kv => kv.Value));
        }
        if (EnterpriseEvidenceRemediation.EngineIds.Contains(id))
        {
            var plan = EnterpriseEvidenceRemediation.Prepare(doc, id);
            return new EnterpriseReviewedOperation(id, plan.Rows, selected => EnterpriseEvidenceRemediation.Execute(doc, plan, selected));
        }
        if (EnterpriseMiscRemediation.EngineIds.Contains(id))
        {
            var plan = EnterpriseMiscRemediation.Prepare(doc, id);
            return new EnterpriseReviewedOperation(id, plan.Rows, selected => EnterpriseMiscRemediation.Execute(doc, plan, selected));
        }
        if (id == "penetration_clearance_audit")
        {
            var plan = EnterprisePenetrationRemediation.Prepare(doc);
            return new EnterpriseReviewedOperation(id, plan.Rows, selected => EnterprisePenetrationRemediation.Execute(doc, plan, selected));
        }
        if (EnterpriseGeometryRemediation.EngineIds.Contains(id))
        {
            var plan = EnterpriseGeometryRemediation.Prepare(doc, id);
            return new EnterpriseReviewedOperation(id, plan.Rows, selected => EnterpriseGeometryRemediation.Execute(doc, plan, selected));
        }
        if (id is "template_compliance" or "parameter_matrix_audit" or "sheet_viewport_audit" or "wall_coordination_audit" or "wall_elevation_planner")
        {
            var plan = EnterpriseCoreRemediation.Prepare(doc, id);
            return new EnterpriseReviewedOperation(id, plan.Rows, selected => EnterpriseCoreRemediation.Execute(doc, plan, selected));
        }
        if (EnterpriseDeliveryRemediation.EngineIds.Contains(id))
        {
            var plan = EnterpriseDeliveryRemediation.Prepare(doc, id, "BIM Team", "QA Lead");
            return new EnterpriseReviewedOperation(id, plan.Rows, selected => EnterpriseDeliveryRemediation.Execute(doc, plan, selected));
        }
        if (id is "room_sync_planner" or "spatial_3d_readiness" or "material_governance")
        {
            // Room sync, room heights and material classes share one executor and differ only in
            // the prepare call; the heights check passes a fixed threshold value.
            var plan = id == "room_sync_planner"
                ? EnterpriseRoomMaterialRemediation.PrepareRoomSync(doc)
                : id == "spatial_3d_readiness"
                    ? EnterpriseRoomMaterialRemediation.PrepareRoomHeights(doc, 9.8425)
                    : EnterpriseRoomMaterialRemediation.PrepareMaterialClasses(doc);
            return new EnterpriseReviewedOperation(id, plan.Rows, selected => EnterpriseRoomMaterialRemediation.Execute(doc, plan, selected));
        }
        // Drafting audits map to the kind keys the drafting service expects, and any other id
        // yields null and falls through to the catalog check.
        var kind = id switch { "typography_audit" => "typography", "dimension_chain_audit" => "dimension_overrides", "warning_clustering_root_cause" => "warning_hubs", "phase_demolition_audit" => "same_phase_demolition", _ => null };
        if (kind is not null)
        {
            var plan = EnterpriseDraftingRemediation.Prepare(doc, kind);
            return new EnterpriseReviewedOperation(id, plan.Rows, selected => EnterpriseDraftingRemediation.Execute(doc, plan, selected));
        }
        // An id absent from the catalog throws ArgumentException. A catalog engine whose
        // supports_remediation is not truthy throws InvalidOperationException. One that claims
        // support but reaches no branch throws NotSupportedException.
        var engine = Enterprise75Catalog.Engines().FirstOrDefault(e => string.Equals(e["engine_id"] as string, id, StringComparison.Ordinal))
                     ?? throw new ArgumentException("Katalogda bulunmayan motor: " + id);
        if (!ShCorePy.Truthy(engine["supports_remediation"])) throw new InvalidOperationException("Bu motor kaynak uygulamada yalnızca denetim/raporlama yapar; model düzeltme işlemi yoktur: " + id);
        throw new NotSupportedException("Bu motorun yerel düzeltme bağlantısı henüz tamamlanmadı: " + id);
    }
}
