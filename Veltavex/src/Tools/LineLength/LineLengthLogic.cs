namespace Veltavex.Tools.LineLength
{
    using Autodesk.Revit.DB;
    using Veltavex.Shared.Revit;
    using System;
    using System.Collections.Generic;

    /// <summary>Thrown when bounded line-length calculation is aborted before completion.</summary>
    public sealed class LineLengthCancelledException : OperationCanceledException
    {
        /// <summary>Initializes the exception with a default message.</summary>
        public LineLengthCancelledException()
            : base("Line length calculation was cancelled.") { }

        /// <summary>Initializes with a caller-provided message.</summary>
        public LineLengthCancelledException(string message)
            : base(message) { }
    }

    /// <summary>Represents a selectable measurement scope.</summary>
    public sealed class ScopeChoice
    {
        /// <summary>Gets the trimmed name, or "&lt;Unnamed&gt;" when blank.</summary>
        public string Name { get; }

        /// <summary>Gets raw Revit native element ID.</summary>
        public ElementId ElementId { get; }

        /// <summary>Gets the signed numeric ID value, or -1 when unavailable.</summary>
        public long IdValue { get; }

        /// <summary>Gets or sets the display label; defaults to the name.</summary>
        public string Label { get; set; }

        /// <summary>
        /// A null elementId is stored as InvalidElementId so ElementId is never null.
        /// </summary>
        public ScopeChoice(string name, ElementId elementId, string? label = null)
        {
            // Blank names become "<Unnamed>" and others are trimmed, so Name is always non-empty.
            Name = string.IsNullOrWhiteSpace(name) ? "<Unnamed>" : name.Trim();
            ElementId = elementId ?? ElementId.InvalidElementId;
            // IdValue is -1 when no signed value can be read from the ID.
            IdValue = Ids.SignedOr(ElementId, -1L);
            // The label is kept untrimmed when supplied, and falls back to the already normalised
            // Name when blank.
            Label = string.IsNullOrWhiteSpace(label) ? Name : label!;
        }

        /// <summary>
        /// The label is what appears wherever this choice is shown as text, such as in list
        /// controls.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>Holds the outcome of a line-length calculation.</summary>
    public sealed class LineCalculationResult
    {
        /// <summary>
        /// Length buckets keyed by string, compared ordinally.
        /// </summary>
        public Dictionary<string, LineStyleBucket> Results { get; set; } = new Dictionary<string, LineStyleBucket>(StringComparer.Ordinal);

        /// <summary>Accumulated measured length.</summary>
        public double TotalLength { get; set; }

        /// <summary>Number of measured curves.</summary>
        public int MeasuredCount { get; set; }

        /// <summary>Number of skipped curves.</summary>
        public int SkippedCount { get; set; }

        /// <summary>Deconstructs this result into its four values.</summary>
        public void Deconstruct(out Dictionary<string, LineStyleBucket> results, out double totalLength, out int measuredCount, out int skippedCount)
        {
            // Results is assigned by reference, so changes made through the deconstructed
            // dictionary also change this result.
            results = this.Results;
            totalLength = this.TotalLength;
            measuredCount = this.MeasuredCount;
            skippedCount = this.SkippedCount;
        }
    }
}
