/*
 * Holds the data for an audit of viewports placed on sheets: inputs for each viewport and each
 * sheet, a single finding record, and the overall result. No checks, drift figures or scores are
 * computed here; callers fill the inputs and build the findings and the result themselves.
 * Findings and results flatten into string-keyed dictionaries with snake_case keys. The result's
 * ToDictionary calls each finding's ToDictionary, so it produces nested dictionaries holding lists
 * of finding dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltavex.Tools.ViewportLine
{
    /// <summary>
    /// Input for one viewport. Scale defaults to 100 and IsCropActive to true when an initializer
    /// leaves them out.
    /// </summary>
    public sealed class ViewportAuditInput
    {
        public long ViewportId { get; init; }
        public long ViewId { get; init; }
        public string ViewName { get; init; } = string.Empty;
        public string ViewType { get; init; } = string.Empty;
        public int Scale { get; init; } = 100;
        public double CenterXFt { get; init; }
        public double CenterYFt { get; init; }

        /// <summary>
        /// Each bound is nullable on its own, so an input may carry no extent or only part of one.
        /// Any consumer must handle null bounds rather than read them as zero.
        /// </summary>
        public double? MinXFt { get; init; }
        public double? MinYFt { get; init; }
        public double? MaxXFt { get; init; }
        public double? MaxYFt { get; init; }
        /// <summary>
        /// WidthMm and HeightMm are the only properties with public setters, so they can still be
        /// assigned after the object is built. Every other property is fixed once initialized.
        /// </summary>
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }

        public bool IsLocked { get; init; }
        public bool IsTemplateControlled { get; init; }
        public bool IsCropActive { get; init; } = true;
    }

    public sealed class SheetAuditInput
    {
        public long SheetId { get; init; }
        public string SheetNumber { get; init; } = string.Empty;
        public string SheetName { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to an empty list rather than null. The list itself stays mutable, so viewports
        /// can be added after construction even though the property is init-only.
        /// </summary>
        public List<ViewportAuditInput> Viewports { get; init; } = new();
    }

    /// <summary>
    /// ViewportId and ViewId are nullable, so a finding can be created without any viewport
    /// identifiers. The display strings then keep their "-" defaults.
    /// </summary>
    public sealed class SheetViewportFinding
    {
        public long SheetId { get; init; }
        public string SheetNumber { get; init; } = string.Empty;
        public string SheetName { get; init; } = string.Empty;
        public long? ViewportId { get; init; }
        public long? ViewId { get; init; }
        public string ViewName { get; init; } = "-";
        public string ViewType { get; init; } = "-";
        /// <summary>
        /// Scale is a string here, while the input holds an int. Whoever builds the finding chooses
        /// its text, and "-" is the default.
        /// </summary>
        public string Scale { get; init; } = "-";
        public string Category { get; init; } = string.Empty;
        /// <summary>
        /// Severity starts at "ok" and RecommendedAction at "None". A finding built without them
        /// reads as a non-issue.
        /// </summary>
        public string Severity { get; init; } = "ok";
        public double DriftMm { get; init; }
        public double DxMm { get; init; }
        public double DyMm { get; init; }
        public double? CenterXFt { get; init; }
        public double? CenterYFt { get; init; }
        public double? TargetCenterXFt { get; init; }
        public double? TargetCenterYFt { get; init; }
        public bool IsLocked { get; init; }
        public bool IsTemplateControlled { get; init; }
        public string Explanation { get; init; } = string.Empty;
        public string RecommendedAction { get; init; } = "None";

        /// <summary>
        /// Each call builds a new dictionary with an ordinal, case-sensitive comparer. Nullable
        /// properties that hold no value are stored as null entries, not left out, so every key is
        /// always present.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["sheet_id"] = SheetId,
                ["sheet_number"] = SheetNumber,
                ["sheet_name"] = SheetName,
                ["viewport_id"] = ViewportId,
                ["view_id"] = ViewId,
                ["view_name"] = ViewName,
                ["view_type"] = ViewType,
                ["scale"] = Scale,
                ["category"] = Category,
                ["severity"] = Severity,
                ["drift_mm"] = DriftMm,
                ["dx_mm"] = DxMm,
                ["dy_mm"] = DyMm,
                ["center_x_ft"] = CenterXFt,
                ["center_y_ft"] = CenterYFt,
                ["target_center_x_ft"] = TargetCenterXFt,
                ["target_center_y_ft"] = TargetCenterYFt,
                ["explanation"] = Explanation,
                ["recommended_action"] = RecommendedAction,
                ["is_locked"] = IsLocked,
                ["is_template_controlled"] = IsTemplateControlled,
            };
        }
    }

    public sealed class SheetViewportAuditResult
    {
        public int TotalSheets { get; init; }
        public int TotalViewports { get; init; }
        public int EmptySheetCount { get; init; }
        public int OverlapSheetCount { get; init; }
        public int MixedScaleSheetCount { get; init; }
        public int DuplicateNameCount { get; init; }
        public int DriftedViewportCount { get; init; }
        public int LockedViewportCount { get; init; }
        public double MaxDriftMm { get; init; }
        /// <summary>
        /// The tolerance, HealthScore of 100 and Grade "A" are only defaults. They hold unless the
        /// caller that builds the result sets them.
        /// </summary>
        public double DriftToleranceMm { get; init; } = 2.5;
        public int HealthScore { get; init; } = 100;
        public string Grade { get; init; } = "A";

        public long? ReferenceSheetId { get; init; }
        public string ReferenceSheetNumber { get; init; } = string.Empty;
        public double? ReferenceCenterXFt { get; init; }
        public double? ReferenceCenterYFt { get; init; }

        /// <summary>
        /// Findings and DriftedViewports are separate lists. A finding placed in both is serialized
        /// once under each key.
        /// </summary>
        public List<SheetViewportFinding> Findings { get; init; } = new();
        public List<SheetViewportFinding> DriftedViewports { get; init; } = new();

        /// <summary>
        /// Both lists are converted eagerly with ToList. The output is therefore a snapshot, and
        /// later changes to either list do not reach it.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["total_sheets"] = TotalSheets,
                ["total_viewports"] = TotalViewports,
                ["empty_sheet_count"] = EmptySheetCount,
                ["overlap_sheet_count"] = OverlapSheetCount,
                ["mixed_scale_sheet_count"] = MixedScaleSheetCount,
                ["duplicate_name_count"] = DuplicateNameCount,
                ["drifted_viewport_count"] = DriftedViewportCount,
                ["locked_viewport_count"] = LockedViewportCount,
                ["max_drift_mm"] = MaxDriftMm,
                ["reference_sheet_id"] = ReferenceSheetId,
                ["reference_sheet_number"] = ReferenceSheetNumber,
                ["reference_center_x_ft"] = ReferenceCenterXFt,
                ["reference_center_y_ft"] = ReferenceCenterYFt,
                ["drift_tolerance_mm"] = DriftToleranceMm,
                ["health_score"] = HealthScore,
                ["grade"] = Grade,
                ["findings"] = Findings.Select(f => f.ToDictionary()).ToList(),
                ["drifted_viewports"] = DriftedViewports.Select(f => f.ToDictionary()).ToList(),
            };
        }
    }
}
