/*
 * Carries penetration rows for one document together with a map of per-ID states. Rows are held as
 * a JSON string and parsed again on every read of Rows, so each read returns newly built
 * dictionaries, and Count reflects the state map rather than the rows.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public sealed class ReviewedPenetrationRemediation
{
    internal Document Document { get; }
    internal string JsonRows { get; }
    internal string SourceContext { get; }
    internal Dictionary<long, string> States { get; }

    internal ReviewedPenetrationRemediation(Document doc, List<Dictionary<string, object>> rows, string source, Dictionary<long, string> states)
    {
        Document = doc;
        JsonRows = Json.Serialize(rows, true, null, false, false);
        SourceContext = source;
        States = states;
    }

    /// <summary>
    /// The cast assumes the stored JSON is a top-level array whose elements are all objects.
    /// </summary>
    public List<Dictionary<string, object>> Rows => ((List<object>)Json.Parse(JsonRows, 128)).Cast<Dictionary<string, object>>().ToList();
    public int Count => States.Count;
}
