/*
 * Holds the planned outcome of a logo-to-vector run as settable properties, and ToDictionary
 * flattens them into a map with one snake_case key per property. Nothing in the class computes or
 * checks these values. The flags, sizes and counts are whatever the caller assigns, so they need
 * not agree with each other. Only ToDictionary reshapes data, and it applies the rounding, string
 * conversion and null fallbacks in one place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Veltavex.Tools.LogoToVector
{
    /// <summary>
    /// A non-destructive, human-legible summary of what a real LogoToVector
    /// run would do.
    /// </summary>
    public sealed class LogoDryRunPlan
    {
        public bool CanProceed { get; set; }
        public bool IsDestructive { get; set; }
        public bool RequiresConfirmation { get; set; }

        /// <summary>
        /// Unset plans report "filled_regions" as the mode. Nothing here restricts the property to
        /// a fixed set of values.
        /// </summary>
        public string OutputMode { get; set; } = "filled_regions";
        public string SourceName { get; set; } = "";
        public string TargetDocTitle { get; set; } = "";
        public string TargetHostKind { get; set; } = "";
        public string TargetViewName { get; set; } = "";
        /// <summary>
        /// ToDictionary emits this id as an invariant-culture string rather than a number, so
        /// readers of the map receive text.
        /// </summary>
        public long TargetViewId { get; set; }
        public bool WillCreateDraftingView { get; set; }
        public bool IsTitleBlockReload { get; set; }
        public string TitleBlockName { get; set; } = "";

        public int SourceWidthPx { get; set; }
        public int SourceHeightPx { get; set; }
        /// <summary>
        /// Stored unrounded. ToDictionary rounds both millimetre values to two decimals, so
        /// 12.345678 is reported as 12.35.
        /// </summary>
        public double TargetWidthMm { get; set; }
        public double TargetHeightMm { get; set; }
        public int PlannedLayerCount { get; set; }
        public int PlannedRegionCount { get; set; }
        public int PlannedHoleCount { get; set; }

        public int EstimatedNewTypeCount { get; set; }
        public int ReusedTypeCount { get; set; }
        /// <summary>
        /// Since the setter can assign null, ToDictionary falls back to a fresh empty list.
        /// Otherwise it stores this same list object, so later additions show through the returned
        /// map.
        /// </summary>
        public List<string> PlannedTypeNames { get; set; } = new List<string>();

        public int PlannedCurveCount { get; set; }
        public int SplineCount { get; set; }
        public int LineCount { get; set; }
        public int CollapsedSegments { get; set; }
        public int SkippedTinyLoops { get; set; }

        public bool GroupRegions { get; set; }
        public bool IsMasking { get; set; }
        public string LineStyleMode { get; set; } = "invisible";

        public string FamilyName { get; set; } = "";
        public string SaveRfaPath { get; set; } = "";
        /// <summary>
        /// Unlike the other flags, this one starts as true, so an unset plan reports it as present.
        /// </summary>
        public bool HasAnnotationRft { get; set; } = true;
        public string OriginalImageAction { get; set; } = "keep";

        /// <summary>
        /// Has the same null fallback and shared-reference behaviour in ToDictionary as
        /// PlannedTypeNames.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
        public string SummaryMessage { get; set; } = "";

        /// <summary>
        /// Builds a new dictionary on each call. The two lists are the only values given a null
        /// guard, so a null string property comes out as a null value.
        /// </summary>
        public Dictionary<string, object?> ToDictionary()
        {
            // The case-insensitive comparer lets lookups such as "Can_Proceed" find "can_proceed".
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["can_proceed"] = CanProceed,
                ["is_destructive"] = IsDestructive,
                ["requires_confirmation"] = RequiresConfirmation,
                ["output_mode"] = OutputMode,
                ["source_name"] = SourceName,
                ["target_doc_title"] = TargetDocTitle,
                ["target_host_kind"] = TargetHostKind,
                ["target_view_name"] = TargetViewName,
                ["target_view_id"] = TargetViewId.ToString(CultureInfo.InvariantCulture),
                ["will_create_drafting_view"] = WillCreateDraftingView,
                ["is_titleblock_reload"] = IsTitleBlockReload,
                ["titleblock_name"] = TitleBlockName,
                ["source_width_px"] = SourceWidthPx,
                ["source_height_px"] = SourceHeightPx,
                ["target_width_mm"] = Math.Round(TargetWidthMm, 2),
                ["target_height_mm"] = Math.Round(TargetHeightMm, 2),
                ["planned_layer_count"] = PlannedLayerCount,
                ["planned_region_count"] = PlannedRegionCount,
                ["planned_hole_count"] = PlannedHoleCount,
                ["estimated_new_type_count"] = EstimatedNewTypeCount,
                ["reused_type_count"] = ReusedTypeCount,
                ["planned_curve_count"] = PlannedCurveCount,
                ["spline_count"] = SplineCount,
                ["line_count"] = LineCount,
                ["collapsed_segments"] = CollapsedSegments,
                ["skipped_tiny_loops"] = SkippedTinyLoops,
                ["group_regions"] = GroupRegions,
                ["is_masking"] = IsMasking,
                ["line_style_mode"] = LineStyleMode,
                ["family_name"] = FamilyName,
                ["save_rfa_path"] = SaveRfaPath,
                ["has_annotation_rft"] = HasAnnotationRft,
                ["original_image_action"] = OriginalImageAction,
                ["warnings"] = Warnings ?? new List<string>(),
                ["planned_type_names"] = PlannedTypeNames ?? new List<string>(),
                ["summary_message"] = SummaryMessage,
            };
        }
    }
}
