/*
 * Plain data holders for the room-book tool, with no logic of their own. RoomBookOptions carries
 * the caller's choices, RoomBookCandidate describes one room, and RoomSheetPlanDto describes one
 * planned sheet with its ViewportSlotDto entries. The sheet and run result types report the
 * outcome of a run, and the two elevation types describe marker choices. In RoomBookReportHtml,
 * candidates and plans are matched through their shared RoomId, and a plan's Status string decides
 * how it is counted and shown. Every collection and string property starts non-null, so a fresh
 * instance can be read without null checks.
 */
using System;
using System.Collections.Generic;

namespace Veltavex.Tools.RoomBookAutopilot
{
    // =========================================================================
    // RoomBookAutopilot request / option DTOs
    // =========================================================================
    public sealed class RoomBookOptions
    {
        /// <summary>
        /// Defaults to "all_rooms"; SelectedIds and Levels start empty rather than null.
        /// </summary>
        public string Scope { get; set; } = "all_rooms";
        public List<long> SelectedIds { get; set; } = new List<long>();
        public List<string> Levels { get; set; } = new List<string>();

        public bool CreateFloorCallout { get; set; } = true;
        public bool CreateCeilingCallout { get; set; } = true;
        public bool CreateElevations { get; set; } = true;
        /// <summary>
        /// Starts with the four compass letters; assigning a list replaces the whole set rather
        /// than adding to it.
        /// </summary>
        public List<string> Directions { get; set; } = new List<string> { "N", "E", "S", "W" };

        public bool ClearUnderlay { get; set; } = true;
        public bool IncludeFinishSummaryNote { get; set; } = true;

        /// <summary>
        /// The scale denominator, so the default 50 means 1:50; the HTML report prints it as "1:"
        /// followed by this value.
        /// </summary>
        public int ViewScale { get; set; } = 50;
        public bool AutoFitScale { get; set; } = false;
        public double CropMarginMm { get; set; } = 250.0;

        public string SheetNumberPrefix { get; set; } = "RB-";
        public int SheetStartNumber { get; set; } = 101;
        /// <summary>
        /// Placeholders in braces name room fields and a view kind; nothing in these types fills
        /// them in.
        /// </summary>
        public string SheetNameTemplate { get; set; } = "{RoomNumber} - {RoomName} MAHAL FOYU";
        public string ViewNameTemplate { get; set; } = "RB_{RoomNumber}_{RoomName}_{ViewKind}";

        /// <summary>
        /// The four template and title block names default to empty strings, not null.
        /// </summary>
        public string TitleBlockName { get; set; } = "";
        public string PlanViewTemplateName { get; set; } = "";
        public string CeilingViewTemplateName { get; set; } = "";
        public string ElevationViewTemplateName { get; set; } = "";

        public bool SkipExistingSheets { get; set; } = true;
        public bool TurkishUpperCaseNames { get; set; } = true;

        public List<string> SlotOrder { get; set; } = new List<string>();

        /// <summary>
        /// Keys match case-insensitively, so "North" and "NORTH" are one entry. A dictionary
        /// assigned through the setter keeps its own comparer instead.
        /// </summary>
        public Dictionary<string, ViewportSlotOverrideDto> SlotOverrides { get; set; } =
            new Dictionary<string, ViewportSlotOverrideDto>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class ViewportSlotOverrideDto
    {
        public string SlotKey { get; set; } = "";
        /// <summary>
        /// All four coordinates default to NaN, which compares unequal to every value, itself
        /// included. An unset coordinate therefore cannot be mistaken for a real 0.0.
        /// </summary>
        public double NormalizedX { get; set; } = double.NaN;
        public double NormalizedY { get; set; } = double.NaN;
        public double CenterXMm { get; set; } = double.NaN;
        public double CenterYMm { get; set; } = double.NaN;
    }

    public sealed class RoomBookCandidate
    {
        /// <summary>
        /// The report builder joins on this id and ignores candidates whose id is zero or negative.
        /// </summary>
        public long RoomId { get; set; }
        public string UniqueId { get; set; } = "";
        public string RoomNumber { get; set; } = "";
        public string RoomName { get; set; } = "";
        public string Department { get; set; } = "";
        public string LevelName { get; set; } = "";
        public double AreaM2 { get; set; }
        public double VolumeM3 { get; set; }
        public double WidthMm { get; set; }
        public double DepthMm { get; set; }
        public double HeightMm { get; set; }
        public bool IsPlacedAndBounded { get; set; }
        public bool IsWetArea { get; set; }
        public string FloorFinish { get; set; } = "";
        public string WallFinish { get; set; } = "";
        public string CeilingFinish { get; set; } = "";
        public string BaseFinish { get; set; } = "";
        public string Fingerprint { get; set; } = "";
    }

    public sealed class ViewportSlotDto
    {
        public string SlotKey { get; set; } = "";
        public string ViewTitle { get; set; } = "";
        /// <summary>
        /// Each centre is held twice, in millimetres and in feet; these types do not keep the two
        /// in step.
        /// </summary>
        public double CenterXMm { get; set; }
        public double CenterYMm { get; set; }
        public double BoxWidthMm { get; set; }
        public double BoxHeightMm { get; set; }
        public double CenterXFt { get; set; }
        public double CenterYFt { get; set; }
    }

    public sealed class RoomSheetPlanDto
    {
        public long RoomId { get; set; }
        public string RoomNumber { get; set; } = "";
        public string RoomName { get; set; } = "";
        public string LevelName { get; set; } = "";
        public string SheetNumber { get; set; } = "";
        public string SheetName { get; set; } = "";
        public int EffectiveScale { get; set; }
        public double SheetWidthMm { get; set; }
        public double SheetHeightMm { get; set; }
        public double UsableWidthMm { get; set; }
        public double UsableHeightMm { get; set; }
        public List<ViewportSlotDto> Slots { get; set; } = new List<ViewportSlotDto>();
        /// <summary>
        /// Starts as "PASS". The report counts "PASS", "WARN" and "SKIP" in any letter case and
        /// shows a blank status as PASS.
        /// </summary>
        public string Status { get; set; } = "PASS";
        public string Detail { get; set; } = "";
        public bool HasScaleOverflow { get; set; }
        public bool HasOverlap { get; set; }
        public string SummaryNoteText { get; set; } = "";
    }

    public sealed class RoomBookSheetResultDto
    {
        public long RoomId { get; set; }
        public string RoomNumber { get; set; } = "";
        public string RoomName { get; set; } = "";
        public string LevelName { get; set; } = "";
        public long SheetId { get; set; }
        public string SheetNumber { get; set; } = "";
        public string SheetName { get; set; } = "";
        public int EffectiveScale { get; set; }
        public List<long> CreatedViewIds { get; set; } = new List<long>();
        public List<string> CreatedViewNames { get; set; } = new List<string>();
        public string Status { get; set; } = "PASS";
        public string Detail { get; set; } = "";
        public bool HasScaleOverflow { get; set; }
        public bool HasOverlap { get; set; }
    }

    public sealed class RoomBookExecutionResultDto
    {
        public string DocumentKey { get; set; } = "";
        public int RequestedCount { get; set; }
        public int CreatedCount { get; set; }
        public int SkippedCount { get; set; }
        public int WarningCount { get; set; }
        public int FailedCount { get; set; }
        public int TotalViewsCreated { get; set; }
        public List<RoomBookSheetResultDto> Sheets { get; set; } = new List<RoomBookSheetResultDto>();
        public List<string> Errors { get; set; } = new List<string>();
        public long ElapsedMs { get; set; }
    }

    public sealed class ElevationTypeCandidateDto
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string TagName { get; set; } = "";
    }

    public sealed class ElevationMarkerSlotPlanDto
    {
        /// <summary>
        /// Marker plan that carries either direction letters for single markers or integer indices
        /// for one multi-view marker, depending on this flag.
        /// </summary>
        public bool UseSingleMarkerPerDirection { get; set; }
        public List<int> MultiMarkerIndices { get; set; } = new List<int>();
        public List<string> SingleMarkerDirections { get; set; } = new List<string>();
    }
}
