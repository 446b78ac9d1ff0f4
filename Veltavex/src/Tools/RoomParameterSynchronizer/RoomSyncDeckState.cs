using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Wpf = System.Windows.Controls;

namespace Veltavex.Tools.RoomParameterSynchronizer;

    /// <summary>
    /// View-model for the room parameter synchronizer deck: the filter form, the source/target
    /// parameter pickers, the Advisor, the preview, and the room and target counts.
    /// </summary>
    public sealed class RoomSyncDeckState
    {
        /// <summary>Current UI language code (e.g. <c>tr</c>, <c>en</c>, <c>kk</c>) for menu labels.</summary>
        public string Lang { get; init; } = "tr";

        /// <summary>
        /// Level choices for the filter, seeded with the "All Levels" entry so the picker is never
        /// empty; SelectedLevel starts on that same string and should match one of these entries.
        /// </summary>
        public IList<string> Levels { get; init; } = new List<string> { "All Levels" };
        public string SelectedLevel { get; init; } = "All Levels";

        /// <summary>
        /// Room type choices, seeded with "All Types" so SelectedRoomType has an entry to match by
        /// default.
        /// </summary>
        public IList<string> RoomTypes { get; init; } = new List<string> { "All Types" };
        public string SelectedRoomType { get; init; } = "All Types";

        public bool UseLevelFilter { get; init; } = true;
        public bool UseTypeFilter { get; init; }

        public bool UseContextFilter { get; init; } = true;

        public bool UseAreaFilter { get; init; }
        /// <summary>
        /// Kept as text rather than a number, so it must be parsed before use; it is read in the
        /// unit named by AreaUnitLabel.
        /// </summary>
        public string AreaTolerance { get; init; } = "5";
        public string AreaUnitLabel { get; init; } = "m²";

        /// <summary>Minimum similarity (0–100) used by the Advisor.</summary>
        public int SimilarityThresholdPct { get; init; } = 60;

        public bool UseNamePattern { get; init; }
        public string NamePattern { get; init; } = string.Empty;

        // ── Parameter pickers ──
        public IList<(string Id, string Label, bool Selected)> SourceRoomOptions { get; init; }
            = new List<(string, string, bool)>();
        /// <summary>
        /// Each entry carries an id, a display label and a Selected flag; lists start empty until
        /// options are supplied.
        /// </summary>
        public IList<(string Id, string Label, bool Selected)> ParameterOptions { get; init; }
            = new List<(string, string, bool)>();

        /// <summary>Advisor summary HTML.</summary>
        public string AdvisorSummaryHtml { get; init; } = string.Empty;

        /// <summary>Dry-run summary HTML.</summary>
        public string DryRunSummaryHtml { get; init; } = string.Empty;

        public int LastTiedTargetCount { get; init; }

        public int TotalRoomCount { get; init; }
        public int MatchedTargetCount { get; init; }
        public int AdvisorIssueCount { get; init; }

        /// <summary>
        /// Null by default, so readers must check before use.
        /// </summary>
        public Dictionary<string, object>? UiState { get; init; }
    }
