/*
 * Holds the result of a dimension-placement preview: one preview object carries state strings,
 * style identifiers, an offset, a skip count and a list of placements, and each placement carries
 * reference strings, coordinate arrays, direction and side labels and element ids. Properties have
 * internal setters, and each type exposes a JSON fingerprint built from a fixed subset of its
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Annotation
{
    public sealed class AiDimensionPreview
    {
        public string SourceState { get; internal set; } = "";
        public string ExistingState { get; internal set; } = "";
        public string ViewUniqueId { get; internal set; } = "";
        public string StyleUniqueId { get; internal set; } = "";
        public long StyleId { get; internal set; }
        public string StyleState { get; internal set; } = "";
        public double OffsetFeet { get; internal set; }
        public List<AiDimensionPlacement> Placements { get; } = new List<AiDimensionPlacement>();
        public int Skipped { get; internal set; }
        internal List<Dictionary<string, object>> Groups { get; set; } = new List<Dictionary<string, object>>();

        /// <summary>
        /// Serializes the listed fields as one JSON array in this fixed order, nesting each
        /// placement's own fingerprint; ViewUniqueId and Groups are left out, so they never change
        /// the result.
        /// </summary>
        public string Fingerprint => Json.ToJson(new object[]
        {
            SourceState, ExistingState, StyleUniqueId, StyleId, StyleState, OffsetFeet,
            Skipped, Placements.Select(p => p.Fingerprint).ToArray()
        });
    }

    public sealed class AiDimensionPlacement
    {
        public string[] References { get; internal set; } = Array.Empty<string>();
        public double[] Positions { get; internal set; } = Array.Empty<double>();
        public double[] Start { get; internal set; } = Array.Empty<double>();
        public double[] End { get; internal set; } = Array.Empty<double>();
        public string Direction { get; internal set; } = "";
        public string Side { get; internal set; } = "";
        public string ReferenceMode { get; internal set; } = "";
        public string Rationale { get; internal set; } = "";
        public long[] ElementIds { get; internal set; } = Array.Empty<long>();

        /// <summary>
        /// Rationale is not part of the array, so two placements that differ only in it give equal
        /// fingerprints.
        /// </summary>
        public string Fingerprint => Json.ToJson(new object[]
        {
            References, Positions, Start, End, Direction, Side, ReferenceMode, ElementIds
        });
    }
}
