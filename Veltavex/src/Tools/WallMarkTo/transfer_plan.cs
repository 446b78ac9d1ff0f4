/*
 * Data types for moving a parameter from host walls to hosted elements: a cancellation exception,
 * a selectable hosted family type with its instances, a snapshot of one planned write on one
 * target, and the plan that collects snapshots, counters and issue lists. The snapshot and the
 * plan each flatten into ordinal string-keyed dictionaries with snake_case keys for
 * dictionary-based consumers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.UI;

namespace Veltavex.Tools.WallMarkTo
{
    /// <summary>
    /// Derives from OperationCanceledException, so any handler that catches the base type also
    /// catches a cancelled transfer.
    /// </summary>
    public sealed class TransferCancelled : OperationCanceledException
    {
        public TransferCancelled(string message) : base(message) { }
    }

    public sealed class HostedTypeChoice
    {
        public string Id { get; }
        public string Label { get; }
        public string CategoryName { get; }
        public List<FamilyInstance> Elements { get; }

        /// <summary>
        /// A null typeId becomes empty and a null elements list becomes a new empty list, so Id and
        /// Elements are never null. The label and category go through TurkishText.ToUnicode.
        /// </summary>
        public HostedTypeChoice(string typeId, string label, List<FamilyInstance> elements,
            string categoryName = "Hosted")
        {
            Id = typeId ?? string.Empty;
            Label = TurkishText.ToUnicode(label, true);
            CategoryName = TurkishText.ToUnicode(categoryName, true);
            Elements = elements ?? new List<FamilyInstance>();
        }

        /// <summary>
        /// Returning Label means the choice shows its label wherever it is turned into text, such
        /// as in string interpolation.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// One planned write on one target. It holds IDs and unique IDs for the source, host wall and
    /// target, keys as (BuiltIn, ParamName) pairs, the storage kind, and the source, before and new
    /// values. Storage defaults to "String" and Action to "change".
    /// </summary>
    public sealed class TransferPlanSnapshot
    {
        public string SourceId { get; set; } = string.Empty;
        public string SourceUniqueId { get; set; } = string.Empty;
        public string HostWallId { get; set; } = string.Empty;
        public string HostWallUniqueId { get; set; } = string.Empty;
        public string TargetId { get; set; } = string.Empty;
        public string TargetUniqueId { get; set; } = string.Empty;
        public (string BuiltIn, string ParamName) SourceKey { get; set; }
        public (string BuiltIn, string ParamName) TargetKey { get; set; }
        public string Storage { get; set; } = "String";
        public string Spec { get; set; } = string.Empty;
        public object SourceValue { get; set; }
        public object Before { get; set; }
        public object Value { get; set; }
        public string Action { get; set; } = "change";

        /// <summary>
        /// The key tuples are stored as boxed value tuples, and the three values go in unconverted.
        /// </summary>
        public Dictionary<string, object> ToDictionary() => new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["source_id"] = SourceId,
            ["source_uid"] = SourceUniqueId,
            ["host_wall_id"] = HostWallId,
            ["host_wall_uid"] = HostWallUniqueId,
            ["target_id"] = TargetId,
            ["target_uid"] = TargetUniqueId,
            ["source_key"] = SourceKey,
            ["target_key"] = TargetKey,
            ["storage"] = Storage,
            ["spec"] = Spec,
            ["source_value"] = SourceValue,
            ["before"] = Before,
            ["value"] = Value,
            ["action"] = Action,
        };
    }

    public sealed class WallMarkTransferPlan
    {
        public Document Document { get; set; }
        public ParameterChoice Source { get; set; }
        public ParameterChoice Target { get; set; }
        public string SourceScope { get; set; } = "wall";
        public string OverwriteMode { get; set; } = "all";
        public List<TransferPlanSnapshot> Changes { get; } = new List<TransferPlanSnapshot>();
        public List<TransferPlanSnapshot> Snapshots { get; } = new List<TransferPlanSnapshot>();
        public List<Dictionary<string, string>> UnsetSources { get; } = new List<Dictionary<string, string>>();
        public List<Dictionary<string, string>> Conflicts { get; } = new List<Dictionary<string, string>>();
        public int Unchanged { get; set; }
        public int SkippedPopulated { get; set; }
        public int TargetCount { get; set; }
        public int HostCount { get; set; }

        /// <summary>
        /// "changes" and "snapshots" carry full snapshot dictionaries, while "items" is a compact
        /// preview. "unset" is the number of unset sources, and "unset_sources" is the list itself.
        /// </summary>
        public Dictionary<string, object> ToDictionary() => new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["doc"] = Document,
            ["source_scope"] = SourceScope,
            ["overwrite_mode"] = OverwriteMode,
            ["source"] = Source,
            ["target"] = Target,
            ["changes"] = Changes.Select(c => (object)c.ToDictionary()).ToList(),
            ["items"] = Changes.Select(c => (object)new Dictionary<string, object>(StringComparer.Ordinal)
            {
                // In the preview, "target_value" is the value before the write and "value" is the
                // new one. Both are formatted by WallMarkMath.FormatPreviewValue using that
                // snapshot's storage kind.
                ["source_id"] = c.SourceId,
                ["target_id"] = c.TargetId,
                ["target_value"] = WallMarkMath.FormatPreviewValue(c.Before, c.Storage),
                ["value"] = WallMarkMath.FormatPreviewValue(c.Value, c.Storage),
            }).ToList(),
            ["snapshots"] = Snapshots.Select(s => (object)s.ToDictionary()).ToList(),
            ["unchanged"] = Unchanged,
            ["skipped_populated"] = SkippedPopulated,
            ["unset"] = UnsetSources.Count,
            ["unset_sources"] = UnsetSources.Cast<object>().ToList(),
            ["conflicts"] = Conflicts.Cast<object>().ToList(),
            ["target_count"] = TargetCount,
            ["host_count"] = HostCount,
        };
    }
}
