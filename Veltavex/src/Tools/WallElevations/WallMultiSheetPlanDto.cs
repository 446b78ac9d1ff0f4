/*
 * Describes a multi-sheet layout plan: totals, shared layout settings and the list of sheet pages
 * with their viewport slots.
 */
using System.Collections.Generic;

namespace Veltavex.Tools.WallElevations
{
    public sealed class WallMultiSheetPlanDto
    {
        public int TotalViews { get; set; }
        public int TotalSheets { get; set; }
        /// <summary>
        /// Defaults apply until set: scale 50, an 18 mm gap, grouping by level, and plan sheet mode
        /// "none".
        /// </summary>
        public int ViewScale { get; set; } = 50;
        public double GapMm { get; set; } = 18;
        public bool GroupByLevel { get; set; } = true;
        public string PlanSheetMode { get; set; } = "none";
        public int PlanSheetCount { get; set; }
        public string SheetNumberTemplate { get; set; } = "";
        public bool HasAnyOverlap { get; set; }
        public bool HasCustomLayout { get; set; }
        public List<string> SlotOrder { get; set; } = new List<string>();
        public List<WallSheetPageDto> Sheets { get; set; } = new List<WallSheetPageDto>();
    }
}
