/*
 * Holds one engine's reviewed rows as a JSON string, along with a copied snapshot of per-id
 * states.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    // Reviewed rows and per-element states of one engine's geometry remediation.
    public sealed class ReviewedGeometryRemediation
    {
        internal Document Document { get; }
        internal string JsonRows { get; }
        internal IReadOnlyDictionary<long, string> States { get; }
        public string EngineId { get; }
        public List<Dictionary<string, object>> Rows =>
            ((List<object>)Json.Parse(JsonRows, 128)).Cast<Dictionary<string, object>>().ToList();
        /// <summary>
        /// Counts states, not rows.
        /// </summary>
        public int Count => States.Count;

        internal ReviewedGeometryRemediation(Document doc, string engine,
                                             List<Dictionary<string, object>> rows,
                                             Dictionary<long, string> states)
        {
            Document = doc;
            EngineId = engine;
            JsonRows = Json.Serialize(rows, true, null, true, false);
            // The copy keeps later changes to the caller's dictionary out of States.
            States = new Dictionary<long, string>(states);
        }
    }
}
