using System.Collections.Generic;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>
    /// A validated remediation contract independent from Revit API selection/dialog code.
    ///
    /// It serializes the user-reviewed rows with the native deterministic JSON runtime,
    /// and every read of <see cref="Rows"/> parses a fresh copy of that payload.
    /// </summary>
    public sealed class ReviewedRoomMaterialRemediation
    {
        internal Autodesk.Revit.DB.Document Document { get; }
        internal string Kind { get; }
        internal string JsonRows { get; }
        internal IReadOnlyDictionary<long, string> States { get; }
        internal string SourceContext { get; }

        internal ReviewedRoomMaterialRemediation(
            Autodesk.Revit.DB.Document doc,
            string kind,
            List<Dictionary<string, object>> rows,
            Dictionary<long, string> states,
            string sourceContext = null)
        {
            Document = doc;
            Kind = kind;
            // Rows are stored as JSON, so later changes to the caller's list do not reach this
            // object.
            JsonRows = Json.Serialize(rows, true);
            // States is copied so the caller's dictionary can change without affecting this
            // object.
            States = new Dictionary<long, string>(states);
            SourceContext = sourceContext;
        }

        /// <summary>
        /// Each read parses a new copy, so editing the returned rows never alters the stored
        /// payload; callers should read once rather than per row.
        /// </summary>
        public List<Dictionary<string, object>> Rows =>
            ((List<object>)Json.Parse(JsonRows))
                .Cast<Dictionary<string, object>>()
                .ToList();

        /// <summary>
        /// Count is the number of reviewed states, not the number of rows.
        /// </summary>
        public int Count => States.Count;
    }
}
