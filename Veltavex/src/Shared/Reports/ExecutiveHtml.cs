using System.Collections;

namespace Veltavex.Shared.Reports
{
    /// <summary>
    /// Column for executive report section tables.
    /// </summary>
    public sealed class ExecutiveReportColumn
    {
        /// <summary>
        /// Key and Label default to empty strings so a column built without them is never null.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public bool Badge { get; set; }
        public bool Mono { get; set; }
    }

    /// <summary>
    /// One KPI tile for an executive report.
    /// </summary>
    public sealed class ExecutiveKpi
    {
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Sub { get; set; } = string.Empty;

        /// <summary>
        /// Tone defaults to "info" when not set.
        /// </summary>
        public string Tone { get; set; } = "info";
    }

    /// <summary>
    /// Grouped table section for an executive report.
    /// </summary>
    public sealed class ExecutiveReportSection
    {
        public string Title { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;
        /// <summary>
        /// Columns and Rows are untyped and start null; consumers must handle null and cast each
        /// item.
        /// </summary>
        public IEnumerable Columns { get; set; }
        public IEnumerable Rows { get; set; }
    }
}
