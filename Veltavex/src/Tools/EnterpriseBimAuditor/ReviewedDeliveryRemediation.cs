/*
 * Captures a reviewed remediation for one engine: the document, the engine id, a serialized
 * snapshot of the rows and a copied state map, so later changes to the caller's list or dictionary
 * do not reach it.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    public sealed class ReviewedDeliveryRemediation
    {
        internal Document Document { get; }
        internal string JsonRows { get; }
        internal IReadOnlyDictionary<long, string> States { get; }
        public string EngineId { get; }
        internal ReviewedDeliveryRemediation(Document doc, string engine, List<Dictionary<string, object>> rows,
            Dictionary<long, string> states)
        {
            Document = doc; EngineId = engine;
            JsonRows = Json.Serialize(rows, true);
            States = new Dictionary<long, string>(states);
        }
        /// <summary>
        /// Parses the snapshot again on every access, so edits to the returned rows are never kept.
        /// </summary>
        public List<Dictionary<string, object>> Rows => ((List<object>)Json.Parse(JsonRows)).Cast<Dictionary<string, object>>().ToList();
        public int Count => States.Count;
    }
}
