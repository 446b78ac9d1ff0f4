/*
 * Holds a Revit document, an engine id, a context string and a states map keyed by long, keeping
 * the action rows as serialized JSON text.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>Revit-bound helpers for explicitly reviewed misc rule actions.</summary>
    public sealed class ReviewedMiscRemediation
    {
        internal Document Document { get; }
        internal string JsonRows { get; }
        internal string Context { get; }
        internal Dictionary<long, string> States { get; }
        public string EngineId { get; }
        /// <summary>
        /// Parses JsonRows on each access, so every call builds new dictionaries and edits to them
        /// leave the stored text unchanged.
        /// </summary>
        public List<Dictionary<string, object>> Rows => ((List<object>)Json.Parse(JsonRows, 128)).Cast<Dictionary<string, object>>().ToList();
        /// <summary>
        /// Counts entries in States, not rows.
        /// </summary>
        public int Count => States.Count;
        internal ReviewedMiscRemediation(Document doc, string id, List<Dictionary<string, object>> rows, Dictionary<long, string> states, string context)
        {
            // Rows are serialized once here, so later changes to the passed list never reach
            // JsonRows.
            Document = doc; EngineId = id; JsonRows = Encode(rows); States = states; Context = context;
        }
        static string Encode(object value) => Json.Serialize(value, true, null, true, false);
    }
}
