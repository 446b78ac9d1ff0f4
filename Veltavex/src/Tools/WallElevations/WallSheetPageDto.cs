/*
 * Describes one sheet page: its identity, paper size, usable area and placed viewport slots, all
 * in millimetres.
 */
using System.Collections.Generic;

namespace Veltavex.Tools.WallElevations
{
    public sealed class WallSheetPageDto
    {
        public int SheetIndex { get; set; } = 1;
        public string SheetNumber { get; set; } = "";
        public string SheetName { get; set; } = "";
        public string LevelName { get; set; } = "";
        public bool IsPlanSheet { get; set; } = false;
        /// <summary>
        /// The defaults add up across and up the sheet: 15 + 631 + 180 + 15 = 841 across, and 15 +
        /// 564 + 15 = 594 up.
        /// </summary>
        public double SheetWidthMm { get; set; } = 841;
        public double SheetHeightMm { get; set; } = 594;
        public double UsableLeftMm { get; set; } = 15.0;
        public double UsableBottomMm { get; set; } = 15.0;
        public double UsableWidthMm { get; set; } = 631.0;
        public double UsableHeightMm { get; set; } = 564.0;
        public double TitleBlockRightStripMm { get; set; } = 180.0;
        public bool HasOverlap { get; set; } = false;
        public List<WallSheetViewportSlotDto> Slots { get; set; } = new List<WallSheetViewportSlotDto>();
    }
}
