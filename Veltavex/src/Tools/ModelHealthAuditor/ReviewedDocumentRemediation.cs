/*
 * Holds a Revit document with a remediation plan, per-element state strings, view identifiers and
 * a marks string. The plan is kept as serialized JSON, so later edits to the caller's dictionary
 * are not reflected.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using static Veltavex.Shared.Core.Json;
using static Veltavex.Shared.Revit.Ids;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.ModelHealthAuditor;

public sealed class ReviewedDocumentRemediation
{
    internal readonly Document Document;
    internal readonly string PlanJson;
    internal readonly Dictionary<long, string> States;
    internal readonly long ViewId;
    internal readonly string ViewUniqueId, MarksFingerprint;

    internal ReviewedDocumentRemediation(Document doc, Dictionary<string, object> plan, Dictionary<long, string> states, View? view, string marks)
    {
        Document = doc;
        PlanJson = Serialize(plan);
        States = states;
        // A null view is recorded as id 0 with an empty unique id.
        ViewId = view == null ? 0L : view.Id.Val();
        ViewUniqueId = view?.UniqueId ?? "";
        MarksFingerprint = marks;
    }

    /// <summary>
    /// Each read deserializes PlanJson anew, so changes to the returned dictionary never reach the
    /// stored plan.
    /// </summary>
    public Dictionary<string, object?> Plan => DeserializeDictionary(PlanJson).ToDictionary(p => p.Key, p => p.Value);
}
