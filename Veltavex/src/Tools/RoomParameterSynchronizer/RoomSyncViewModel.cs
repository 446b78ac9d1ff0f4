/*
 * Drives the room parameter synchronizer window: it loads placed rooms, lets the user pick source
 * rooms, target rooms and parameters, scores candidate targets against the sources, and copies the
 * selected parameters from each target's assigned source. Matching is two-phase: FindSimilarRooms
 * or ReviewMatches records, per target, the chosen source, a state signature, captured room
 * contexts and a JSON snapshot of the matching inputs. SynchronizeParameters then re-derives every
 * match and refuses to write unless all of that still agrees. Changes to filters, threshold,
 * pattern or the source list clear the review, and settings are persisted through ConfigManager as
 * they change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using static Veltavex.Shared.Core.UserConfig;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Ui;
using Units = Veltavex.Shared.Revit.Units;

namespace Veltavex.Tools.RoomParameterSynchronizer
{
    /// <summary>
    /// Bound to the synchronizer UI. Scalar settings and status raise PropertyChanged, while the
    /// room and parameter lists notify through ObservableCollection.
    /// </summary>
    public sealed class RoomSyncViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Reset at the start of each SynchronizeParameters call and read by its continue check
        /// during the run.
        /// </summary>
        public bool CancelRequested { get; set; }
        /// <summary>
        /// External cancel probe, read alongside CancelRequested and the progress dialog's own
        /// flag.
        /// </summary>
        public Func<bool>? StudioCancelled { get; set; }
        /// <summary>
        /// When set, progress is reported here and no ProgressDialog is created.
        /// </summary>
        public Action<int, int>? StudioProgress { get; set; }

        /// <summary>
        /// Holds every room with positive area and a non-null location found by InitializeData,
        /// ordered by number then name. Source and target entries are normally taken from here, so
        /// both lists share the same instances.
        /// </summary>
        public ObservableCollection<RoomSyncData> Rooms { get; } = new();
        public ObservableCollection<RoomSyncData> SourceRooms { get; } = new();
        public ObservableCollection<RoomSyncData> TargetRooms { get; } = new();
        public ObservableCollection<string> Levels { get; } = new();
        public ObservableCollection<string> RoomTypes { get; } = new();
        /// <summary>
        /// AvailableParameters is rebuilt by RefreshAvailableParameters, and after each rebuild
        /// SelectedParameters holds only entries from it. Its keys are what gets persisted.
        /// </summary>
        public ObservableCollection<ParameterChoice> AvailableParameters { get; } = new();
        public ObservableCollection<ParameterChoice> SelectedParameters { get; } = new();

        private const string ConfigName = "room_parameter_sync";

        /// <summary>
        /// Signature of the settings at the last completed review. Null means nothing is reviewed,
        /// and ResolveReviewedSourceForTarget requires this to equal the current signature.
        /// </summary>
        private string? _reviewedState;

        /// <summary>
        /// Defaults handed to ConfigManager. LoadSavedSettings and SaveCurrentSettings use the
        /// settings keys, and the stored area_tolerance is a value in Revit internal area units.
        /// </summary>
        private static readonly Dictionary<string, object?> DefaultConfig = new(StringComparer.Ordinal)
        {
            ["version"] = 2,
            ["settings"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["use_level_filter"] = true,
                ["use_type_filter"] = false,
                ["use_context_filter"] = true,
                ["use_area_filter"] = false,
                ["area_tolerance"] = 10.0,
                ["similarity_threshold"] = 0.60,
                ["use_name_pattern"] = false,
                ["name_pattern"] = string.Empty,
                ["selected_parameter_keys"] = new List<object?>()
            },
            ["ui_state"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["last_selected_level"] = null,
                ["last_selected_type"] = null,
                ["window_width"] = 1000,
                ["window_height"] = 700
            }
        };

        /// <summary>
        /// Scope filters used by FindSimilarRooms, where the All sentinels disable them. Changing
        /// them does not clear the review because they are not part of the state signature.
        /// </summary>
        public string SelectedLevel { get; set; } = "All Levels";
        public string SelectedRoomType { get; set; } = "All Types";

        private bool _useLevelFilter = true;
        private bool _useTypeFilter;
        private bool _useContextFilter = true;
        private bool _useAreaFilter;
        /// <summary>
        /// Tolerance as text in project display units. GetAreaToleranceValue parses it on demand,
        /// and LoadSavedSettings replaces it with the formatted saved value.
        /// </summary>
        private string _areaTolerance = "5";
        private string _areaUnitLabel = string.Empty;
        private double _similarityThreshold = 0.6;
        /// <summary>
        /// The raw text is kept apart from the parsed value, so invalid input stays visible while
        /// _similarityThreshold keeps the last valid number.
        /// </summary>
        private string _similarityThresholdText = "0.60";
        private bool _useNamePattern;
        private string _namePattern = string.Empty;
        private string _statusMessage = "Ready";
        private bool _isProcessing;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Looks up a target's reviewed source among the current SourceRooms. Returns null if the
        /// target was never reviewed or its source has since left the list, and does not check the
        /// state signature.
        /// </summary>
        public RoomSyncData? GetReviewedSourceRoom(RoomSyncData targetRoom)
        {
            if (targetRoom is null)
                return null;

            if (!_reviewedMatches.TryGetValue(targetRoom.UniqueId, out var entry))
                return null;

            return SourceRooms.FirstOrDefault(s =>
                string.Equals(s.UniqueId, entry.SourceUniqueId, StringComparison.Ordinal));
        }

        public Document Document { get; set; } = null!;
        public UIDocument? UiDocument { get; set; }
        public UIApplication? UiApplication { get; set; }
        public ConfigManager ConfigManager { get; }
        /// <summary>
        /// Number of targets that the last FindSimilarRooms skipped because EvaluateBestSource
        /// reported a tie.
        /// </summary>
        public int LastTiedTargetCount { get; private set; }

        // Reviewed matches keyed by target UniqueId: the source UniqueId, the matching state,
        // the captured room contexts and the matching data at review time.
        private readonly Dictionary<string, (string SourceUniqueId, string State, Dictionary<string, RoomModelContext> Contexts, string Data)> _reviewedMatches
            = new(StringComparer.Ordinal);

        /// <summary>
        /// Settings are loaded before InitializeData so that RefreshAvailableParameters, which it
        /// calls, can restore the saved parameter selection.
        /// </summary>
        public RoomSyncViewModel(Document doc, UIDocument? uidoc = null, UIApplication? uiapp = null)
        {
            Document = doc ?? throw new System.ArgumentNullException(nameof(doc));
            UiDocument = uidoc;
            UiApplication = uiapp;
            ConfigManager = new ConfigManager(ConfigName, DefaultConfig);

            LoadSavedSettings();
            InitializeData();
        }

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Reads the persisted filter settings. Because the outer catch swallows failures, a
        /// failure partway leaves the remaining fields at their initializer values.
        /// </summary>
        private void LoadSavedSettings()
        {
            try
            {
                _useLevelFilter = PyText.Truthy(ConfigManager.GetSetting("use_level_filter", true));
                _useTypeFilter = PyText.Truthy(ConfigManager.GetSetting("use_type_filter", false));
                // A missing or null stored value keeps the context filter on; only a stored falsy
                // value turns it off.
                _useContextFilter = ConfigManager.GetSetting("use_context_filter", true) is not { } storedContextFilter || PyText.Truthy(storedContextFilter);
                _useAreaFilter = PyText.Truthy(ConfigManager.GetSetting("use_area_filter", false));
                // The stored tolerance is in internal units, and formatting with the document's
                // units turns it into display text; for example, 10 internal square feet shows as
                // about 0.93 in a square-meter project.
                var area = System.Convert.ToDouble(ConfigManager.GetSetting("area_tolerance", 10.0) ?? 10.0, System.Globalization.CultureInfo.InvariantCulture);
                using (var units = Document.GetUnits())
                    _areaTolerance = UnitFormatUtils.Format(units, SpecTypeId.Area, area, true);
                var storedThreshold = ConfigManager.GetSetting("similarity_threshold", 0.60);
                // An unparseable stored threshold falls back to 0.60. The value is not
                // range-checked here; CurrentMatchStateSignature does that.
                try { _similarityThreshold = Units.ParseNumber(storedThreshold ?? 0.60); }
                catch { _similarityThreshold = 0.60; }
                _similarityThresholdText = Units.FormatFiniteNumber(_similarityThreshold);
                _useNamePattern = PyText.Truthy(ConfigManager.GetSetting("use_name_pattern", false));
                _namePattern = TurkishText.ToUnicode(ConfigManager.GetSetting("name_pattern", string.Empty) ?? string.Empty, true);
            }
            catch { }
        }

        /// <summary>
        /// Called from most setters after each change; every exception is swallowed, so persistence
        /// never interrupts the caller.
        /// </summary>
        public void SaveCurrentSettings()
        {
            try
            {
                ConfigManager.SetSetting("use_level_filter", _useLevelFilter);
                ConfigManager.SetSetting("use_type_filter", _useTypeFilter);
                ConfigManager.SetSetting("use_context_filter", _useContextFilter);
                ConfigManager.SetSetting("use_area_filter", _useAreaFilter);
                try
                {
                    // Invalid tolerance text skips only this key: the last valid value stays
                    // persisted while the other settings are still written.
                    ConfigManager.SetSetting("area_tolerance", GetAreaToleranceValue());
                }
                catch { }
                ConfigManager.SetSetting("similarity_threshold", _similarityThreshold);
                ConfigManager.SetSetting("use_name_pattern", _useNamePattern);
                ConfigManager.SetSetting("name_pattern", _namePattern);
                // Each selected key is stored as a two-item list, the shape
                // RefreshAvailableParameters checks for when reading keys back.
                var selectedKeys = SelectedParameters.Select(p => (object?)new List<object?> { p.Key.Item1, p.Key.Item2 }).ToList();
                ConfigManager.SetSetting("selected_parameter_keys", selectedKeys);
            }
            catch { }
        }

        /// <summary>
        /// Invalidates every reviewed match; only rooms currently in TargetRooms get their label
        /// and score reset.
        /// </summary>
        private void ClearMatchReview()
        {
            _reviewedMatches.Clear();
            _reviewedState = null;
            foreach (var target in TargetRooms)
            {
                target.ReviewedSourceLabel = "Not reviewed";
                target.SimilarityScore = 0;
            }
        }

        /// <summary>
        /// Validates the matching settings and returns a string that must match between review and
        /// synchronization. Throws on a threshold outside 0 to 1, on an invalid regex when the
        /// pattern is in use, or on bad tolerance text when the area filter is on.
        /// </summary>
        private string CurrentMatchStateSignature()
        {
            var threshold = Units.ParseNumber(_similarityThresholdText);
            if (threshold < 0 || threshold > 1)
                throw new ArgumentException("Similarity threshold must be a finite number from 0 to 1.");
            // The numeric threshold is brought in line with the text that was just validated.
            _similarityThreshold = threshold;
            if (_useNamePattern)
            {
                // The regex is built only so that an invalid pattern throws here, before any
                // scoring happens.
                _ = new System.Text.RegularExpressions.Regex(_namePattern ?? string.Empty, RegexOptions.IgnoreCase);
            }
            // Source order counts: the same sources in a different order give a different
            // signature.
            var sourceSignature = string.Join(",", SourceRooms.Select(r => r.UniqueId));
            var areaTolerance = _useAreaFilter ? GetAreaToleranceValue() : 0.0;
            var normalizedPattern = _useNamePattern ? (_namePattern ?? string.Empty).Trim() : string.Empty;
            // Disabled criteria contribute neutral values; for example, sources a and b with the
            // default flags give a,b|True|False|True|False|0|False||0.6. As a result, editing a
            // disabled tolerance or pattern leaves the signature unchanged.
            return $"{sourceSignature}|{_useLevelFilter}|{_useTypeFilter}|{_useContextFilter}|{_useAreaFilter}|{areaTolerance.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}|{_useNamePattern}|{normalizedPattern}|{_similarityThreshold.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// The score is a 0 to 1 fraction shown as a whole percent; for example, 0.834 becomes 83%.
        /// </summary>
        private string FormatSourceReviewLabel(RoomSyncData sourceRoom, double score)
            => $"Source: {sourceRoom.RoomNumber} - {sourceRoom.RoomName} [{sourceRoom.ContextLabel}] ({score * 100.0:F0}%)";

        /// <summary>
        /// Reloads everything from the document. This also empties the source, target and
        /// selected-parameter lists and drops any review.
        /// </summary>
        public void InitializeData()
        {
            IsProcessing = true;
            StatusMessage = "Loading rooms and parameters...";

            try
            {
                Rooms.Clear();
                SourceRooms.Clear();
                TargetRooms.Clear();
                Levels.Clear();
                RoomTypes.Clear();
                AvailableParameters.Clear();
                SelectedParameters.Clear();
                ClearMatchReview();

                using (var units = Document.GetUnits())
                {
                    var areaUnitTypeId = Units.GetAreaDisplayUnits(units);
                    AreaUnitLabel = Units.GetUnitSymbol(areaUnitTypeId, units);
                }

                var levels = new HashSet<string>(StringComparer.Ordinal);
                var roomTypes = new HashSet<string>(StringComparer.Ordinal);
                var roomList = new List<RoomSyncData>();

                using var rooms = new FilteredElementCollector(Document).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Rooms).WhereElementIsNotElementType();
                foreach (Autodesk.Revit.DB.Element roomEl in rooms)
                {
                    // Unplaced or zero-area rooms are left out, the same test the picking methods
                    // apply.
                    if (roomEl is Autodesk.Revit.DB.Architecture.Room room && room.Area > 0 && room.Location != null)
                    {
                        var roomData = new RoomSyncData(room, Document);
                        roomList.Add(roomData);

                        levels.Add(roomData.LevelName);
                        roomTypes.Add(roomData.RoomType);
                    }
                }

                foreach (var roomData in roomList.OrderBy(x => x.RoomNumber, StringComparer.Ordinal).ThenBy(x => x.RoomName, StringComparer.Ordinal))
                    Rooms.Add(roomData);

                // The sentinel entries go first, ahead of the ordinally sorted real names.
                Levels.Add("All Levels");
                foreach (var level in levels.OrderBy(x => x, StringComparer.Ordinal))
                    Levels.Add(level);

                RoomTypes.Add("All Types");
                foreach (var roomType in roomTypes.OrderBy(x => x, StringComparer.Ordinal))
                    RoomTypes.Add(roomType);

                // With SourceRooms just cleared, this lists parameters over all loaded rooms and
                // takes the selection from the saved keys.
                RefreshAvailableParameters();
                StatusMessage = $"Loaded {Rooms.Count} rooms and {AvailableParameters.Count} parameters";
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Error loading data: " + ex.Message;
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>
        /// Rebuilds the parameter list for the current scope, keeping the selection by key.
        /// </summary>
        public void RefreshAvailableParameters()
        {
            var selectedKeys = new HashSet<(string FamilyKey, string DefinitionKey)>(
                SelectedParameters.Select(p => p.Key));
            // An empty selection is treated as restore-from-config, so deselecting everything and
            // refreshing brings back the last persisted keys.
            if (selectedKeys.Count == 0 && ConfigManager.GetSetting("selected_parameter_keys", null) is System.Collections.IEnumerable savedKeys)
            {
                foreach (var item in savedKeys)
                {
                    if (item is System.Collections.IList list && list.Count == 2 && list[0] is not null && list[1] is not null)
                        selectedKeys.Add((list[0]!.ToString()!, list[1]!.ToString()!));
                }
            }

            AvailableParameters.Clear();
            SelectedParameters.Clear();
            // With sources chosen, the choices come from CommonParameterChoices over the sources
            // only; otherwise from ParameterChoices over every loaded room.
            var scopeSource = SourceRooms.Count > 0 ? SourceRooms : Rooms;
            var scope = scopeSource.Select(r => (Element)r.Room).ToList();

            var choices = SourceRooms.Count > 0
                ? Parameters.CommonParameterChoices(scope, true)
                : Parameters.ParameterChoices(scope, true);
            foreach (var choice in choices)
            {
                AvailableParameters.Add(choice);
                if (selectedKeys.Contains(choice.Key))
                    SelectedParameters.Add(choice);
            }
        }

        /// <summary>
        /// Each criterion toggle follows the same pattern: a real change clears the review,
        /// notifies and persists, while setting the same value does nothing.
        /// </summary>
        public bool UseLevelFilter
        {
            get => _useLevelFilter;
            set
            {
                if (_useLevelFilter != value)
                {
                    _useLevelFilter = value;
                    ClearMatchReview();
                    RaisePropertyChanged(nameof(UseLevelFilter));
                    SaveCurrentSettings();
                }
            }
        }

        public bool UseTypeFilter
        {
            get => _useTypeFilter;
            set
            {
                if (_useTypeFilter != value)
                {
                    _useTypeFilter = value;
                    ClearMatchReview();
                    RaisePropertyChanged(nameof(UseTypeFilter));
                    SaveCurrentSettings();
                }
            }
        }

        public bool UseContextFilter
        {
            get => _useContextFilter;
            set
            {
                if (_useContextFilter != value)
                {
                    _useContextFilter = value;
                    ClearMatchReview();
                    RaisePropertyChanged(nameof(UseContextFilter));
                    SaveCurrentSettings();
                }
            }
        }

        public bool UseAreaFilter
        {
            get => _useAreaFilter;
            set
            {
                if (_useAreaFilter != value)
                {
                    _useAreaFilter = value;
                    ClearMatchReview();
                    RaisePropertyChanged(nameof(UseAreaFilter));
                    SaveCurrentSettings();
                }
            }
        }

        /// <summary>
        /// Invalid text is still stored and still clears the review, but it is saved only once
        /// GetAreaToleranceValue accepts it.
        /// </summary>
        public string AreaTolerance
        {
            get => _areaTolerance;
            set
            {
                var normalized = value ?? string.Empty;
                if (!string.Equals(_areaTolerance, normalized, StringComparison.Ordinal))
                {
                    _areaTolerance = normalized;
                    ClearMatchReview();
                    RaisePropertyChanged(nameof(AreaTolerance));
                    try
                    {
                        GetAreaToleranceValue();
                        SaveCurrentSettings();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Parses the text with the project's units and returns the tolerance in internal area
        /// units; for example, 5 in a square-meter project gives about 53.82 square feet. Blank,
        /// unparseable, negative or non-finite input throws ArgumentException.
        /// </summary>
        public double GetAreaToleranceValue()
        {
            using var units = Document.GetUnits();
            if (!string.IsNullOrWhiteSpace(_areaTolerance)
                && UnitFormatUtils.TryParse(units, SpecTypeId.Area, _areaTolerance.Trim(), out var parsed))
            {
                if (double.IsNaN(parsed) || double.IsInfinity(parsed) || parsed < 0)
                    throw new ArgumentException("Area tolerance must be finite and nonnegative.");
                return parsed;
            }

            throw new ArgumentException("Enter a valid area tolerance in the displayed project units, using the project decimal separator.");
        }

        public string AreaUnitLabel
        {
            get => _areaUnitLabel;
            private set
            {
                if (!string.Equals(_areaUnitLabel, value, StringComparison.Ordinal))
                {
                    _areaUnitLabel = value;
                    RaisePropertyChanged(nameof(AreaUnitLabel));
                }
            }
        }

        /// <summary>
        /// Setting a number goes through the text setter in round-trip form, so the text and the
        /// numeric value stay in step.
        /// </summary>
        public double SimilarityThreshold
        {
            get => _similarityThreshold;
            set
            {
                if (_similarityThreshold == value) return;
                SimilarityThresholdText = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Every assignment clears the review, even with unchanged text. Out-of-range input such as
        /// 1.5 is kept as text while the numeric value stays put, and CurrentMatchStateSignature
        /// later rejects it.
        /// </summary>
        public string SimilarityThresholdText
        {
            get => _similarityThresholdText;
            set
            {
                _similarityThresholdText = value ?? string.Empty;
                ClearMatchReview();
                RaisePropertyChanged(nameof(SimilarityThresholdText));
                try
                {
                    var parsed = Units.ParseNumber(_similarityThresholdText);
                    if (parsed >= 0 && parsed <= 1)
                    {
                        _similarityThreshold = parsed;
                        RaisePropertyChanged(nameof(SimilarityThreshold));
                        SaveCurrentSettings();
                    }
                }
                catch (ArgumentException) { }
            }
        }

        public bool UseNamePattern
        {
            get => _useNamePattern;
            set
            {
                if (_useNamePattern != value)
                {
                    _useNamePattern = value;
                    ClearMatchReview();
                    RaisePropertyChanged(nameof(UseNamePattern));
                    SaveCurrentSettings();
                }
            }
        }

        /// <summary>
        /// The pattern is not validated here; CurrentMatchStateSignature compiles it when matching
        /// runs.
        /// </summary>
        public string NamePattern
        {
            get => _namePattern;
            set
            {
                var normalized = value ?? string.Empty;
                if (!string.Equals(_namePattern, normalized, StringComparison.Ordinal))
                {
                    _namePattern = normalized;
                    ClearMatchReview();
                    RaisePropertyChanged(nameof(NamePattern));
                    SaveCurrentSettings();
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                var normalized = value ?? string.Empty;
                if (!string.Equals(_statusMessage, normalized, StringComparison.Ordinal))
                {
                    _statusMessage = normalized;
                    RaisePropertyChanged(nameof(StatusMessage));
                }
            }
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                if (_isProcessing != value)
                {
                    _isProcessing = value;
                    RaisePropertyChanged(nameof(IsProcessing));
                }
            }
        }

        /// <summary>
        /// Scores one source against one target using the enabled criteria. The area tolerance is
        /// reparsed on each call, so bad tolerance text throws here when the area filter is on. A
        /// room with no level UniqueId is passed as level -1 instead of its level id.
        /// </summary>
        public double CalculateSimilarity(RoomSyncData sourceRoom, RoomSyncData targetRoom)
        {
            var areaTolerance = _useAreaFilter ? GetAreaToleranceValue() : 0.0;
            return RoomParameterSynchronizerRules.CalculateCriteriaSimilarity(
                sourceRoom.Context.ContextKeyString,
                targetRoom.Context.ContextKeyString,
                sourceRoom.LevelUniqueId.Length > 0 ? Ids.SignedOr(sourceRoom.LevelId, -1) : -1,
                targetRoom.LevelUniqueId.Length > 0 ? Ids.SignedOr(targetRoom.LevelId, -1) : -1,
                sourceRoom.TypeIdentity,
                targetRoom.TypeIdentity,
                sourceRoom.Area,
                targetRoom.Area,
                sourceRoom.RoomName,
                targetRoom.RoomName,
                _useContextFilter,
                _useLevelFilter,
                _useTypeFilter,
                _useAreaFilter,
                areaTolerance,
                _useNamePattern,
                _namePattern);
        }

        /// <summary>
        /// Scores the target against every source in SourceRooms order and maps the winning index
        /// back to that list. With no winner, the score and tie flag are passed through; a found
        /// source always reports no tie.
        /// </summary>
        private (RoomSyncData? Source, double Score, bool TieSkipped) EvaluateBestSource(RoomSyncData targetRoom)
        {
            var scores = new List<double>(SourceRooms.Count);
            foreach (var source in SourceRooms)
                scores.Add(CalculateSimilarity(source, targetRoom));

            var (bestIndex, bestScore, tieSkipped) =
                RoomParameterSynchronizerRules.EvaluateBestSourceByScore(scores, _similarityThreshold);
            if (bestIndex < 0)
                return (null, bestScore, tieSkipped);

            return (SourceRooms[bestIndex], bestScore, false);
        }

        /// <summary>
        /// Snapshots the phase, option and cloud context of the target, every current source and
        /// the assigned source, keyed by UniqueId. ValidateContext later checks each of them.
        /// </summary>
        private Dictionary<string, RoomModelContext> CaptureReviewContexts(
            RoomSyncData targetRoom,
            RoomSyncData? assignedSource = null)
        {
            var contexts = new Dictionary<string, RoomModelContext>(StringComparer.Ordinal)
            {
                [targetRoom.UniqueId] = RoomParameterSynchronizerService.GetRoomContext(Document, targetRoom.Room)
            };

            foreach (var source in SourceRooms)
            {
                contexts[source.UniqueId] = RoomParameterSynchronizerService.GetRoomContext(Document, source.Room);
            }

            // Covers an assigned source that is not in SourceRooms; duplicates collapse because
            // the key is the UniqueId.
            if (assignedSource is not null && !contexts.ContainsKey(assignedSource.UniqueId))
            {
                contexts[assignedSource.UniqueId] = RoomParameterSynchronizerService.GetRoomContext(Document, assignedSource.Room);
            }

            return contexts;
        }

        /// <summary>
        /// Stores or overwrites the target's review entry and shows the chosen source and score on
        /// the target row.
        /// </summary>
        private void RecordReviewedMatch(
            RoomSyncData targetRoom,
            RoomSyncData sourceRoom,
            double score,
            string stateSignature)
        {
            targetRoom.SimilarityScore = score;
            targetRoom.ReviewedSourceLabel = FormatSourceReviewLabel(sourceRoom, score);
            _reviewedMatches[targetRoom.UniqueId] = (
                sourceRoom.UniqueId,
                stateSignature,
                CaptureReviewContexts(targetRoom, sourceRoom),
                MatchingData(sourceRoom, targetRoom));
        }

        /// <summary>
        /// Builds a JSON snapshot of both rooms' matching inputs plus the current signature, and
        /// the target name when the name pattern is on. ResolveReviewedSourceForTarget requires an
        /// identical string at sync time; building it can throw through CurrentMatchStateSignature.
        /// </summary>
        private string MatchingData(RoomSyncData source, RoomSyncData target) =>
            Json.Dumps(new object?[]
            {
                RoomMatchingInputs(source),
                RoomMatchingInputs(target),
                CurrentMatchStateSignature(),
                _useNamePattern ? target.RoomName : null
            });

        /// <summary>
        /// Re-reads room data for sources and targets so signatures and snapshots reflect the
        /// model. Distinct keeps a room that appears twice in the combined sequence from being
        /// updated twice.
        /// </summary>
        private void RefreshMatchingMetadata()
        {
            foreach (var room in SourceRooms.Concat(TargetRooms).Distinct())
                room.Update();
        }

        /// <summary>
        /// Rebuilds TargetRooms from scratch. Every loaded room that is not a source and passes the
        /// level and type dropdowns is scored against the sources, and only targets with a single
        /// winning source are kept and reviewed.
        /// </summary>
        public bool FindSimilarRooms()
        {
            if (SourceRooms.Count == 0)
            {
                StatusMessage = "Please select at least one source room";
                return false;
            }

            IsProcessing = true;
            StatusMessage = "Finding similar rooms...";

            try
            {
                // Refreshes every room before scoring so comparisons use current model values.
                foreach (var room in Rooms)
                    room.Update();

                TargetRooms.Clear();
                ClearMatchReview();
                LastTiedTargetCount = 0;

                // Computed before the loop so invalid settings throw before any target is touched;
                // the catch below then clears the review.
                var stateSignature = CurrentMatchStateSignature();
                var pendingMatches = new List<(RoomSyncData Target, RoomSyncData Source, double Score)>();
                var tieTitles = new List<string>();
                // Both English and Turkish labels count as the all-levels and all-types sentinels,
                // compared case-insensitively.
                var hasLevelFilter = !string.IsNullOrWhiteSpace(SelectedLevel) &&
                    !string.Equals(SelectedLevel, "All Levels", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(SelectedLevel, "Tüm Katlar", StringComparison.OrdinalIgnoreCase);
                var hasRoomTypeFilter = !string.IsNullOrWhiteSpace(SelectedRoomType) &&
                    !string.Equals(SelectedRoomType, "All Types", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(SelectedRoomType, "Tüm Oda Tipleri", StringComparison.OrdinalIgnoreCase);

                foreach (var targetRoom in Rooms)
                {
                    // A source never becomes its own target.
                    if (SourceRooms.Contains(targetRoom))
                        continue;
                    if (hasLevelFilter && !string.Equals(targetRoom.LevelName, SelectedLevel, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (hasRoomTypeFilter && !string.Equals(targetRoom.RoomType, SelectedRoomType, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var (bestMatch, bestScore, tieSkipped) = EvaluateBestSource(targetRoom);
                    if (bestMatch is not null)
                    {
                        pendingMatches.Add((targetRoom, bestMatch, bestScore));
                    }
                    else if (tieSkipped)
                    {
                        tieTitles.Add(targetRoom.RoomNumber + " - " + targetRoom.RoomName);
                    }
                }

                // Targets are listed best score first; OrderByDescending is stable, so equal
                // scores keep the Rooms order.
                var orderedMatches = pendingMatches.OrderByDescending(m => m.Score);
                foreach (var match in orderedMatches)
                {
                    RecordReviewedMatch(match.Target, match.Source, match.Score, stateSignature);
                    TargetRooms.Add(match.Target);
                }

                LastTiedTargetCount = tieTitles.Count;
                // Set only after every match is recorded, so a failure above leaves nothing marked
                // as reviewed.
                _reviewedState = stateSignature;
                if (tieTitles.Count > 0)
                {
                    StatusMessage = $"Found {TargetRooms.Count} similar rooms; skipped {tieTitles.Count} tied target room(s)";
                }
                else
                {
                    StatusMessage = $"Reviewed {TargetRooms.Count} similar room(s). Inspect source assignments before synchronizing.";
                }
                return true;
            }
            catch (System.Exception ex)
            {
                ClearMatchReview();
                StatusMessage = ex.Message;
                return false;
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>
        /// Re-reviews the existing target list without searching; an empty list delegates to
        /// FindSimilarRooms.
        /// </summary>
        public bool ReviewMatches()
        {
            if (TargetRooms.Count == 0)
            {
                return FindSimilarRooms();
            }

            if (SourceRooms.Count == 0)
            {
                StatusMessage = "Please select at least one source room";
                return false;
            }

            try
            {
                _reviewedMatches.Clear();
                var stateSignature = CurrentMatchStateSignature();
                foreach (var targetRoom in TargetRooms)
                {
                    // With one source, the assignment does not depend on the threshold; only a
                    // context mismatch, when that filter is on, stops the review.
                    if (SourceRooms.Count == 1)
                    {
                        var sourceRoom = SourceRooms[0];
                        if (_useContextFilter &&
                            sourceRoom.Context.ContextKeyString != targetRoom.Context.ContextKeyString)
                        {
                            StatusMessage = $"Room \"{targetRoom.RoomNumber} - {targetRoom.RoomName}\" is not in the same phase and design option as the source room.";
                            return false;
                        }

                        double score;
                        try
                        {
                            score = CalculateSimilarity(sourceRoom, targetRoom);
                        }
                        catch
                        {
                            // A scoring failure, or a score of zero or less, is recorded as 1.0,
                            // so the single source is always assigned.
                            score = 1.0;
                        }
                        if (score <= 0)
                            score = 1.0;
                        RecordReviewedMatch(targetRoom, sourceRoom, score, stateSignature);
                    }
                    else
                    {
                        // With several sources, each target needs a unique winner. If any target
                        // lacks one, the whole review is cleared and fails.
                        var (source, score, _) = EvaluateBestSource(targetRoom);
                        if (source is null)
                        {
                            ClearMatchReview();
                            StatusMessage = $"Room \"{targetRoom.RoomNumber} - {targetRoom.RoomName}\" has no unique matching source. Use one source or refine the matching criteria.";
                            return false;
                        }

                        RecordReviewedMatch(targetRoom, source, score, stateSignature);
                    }
                }

                _reviewedState = stateSignature;
                StatusMessage = $"Reviewed {TargetRooms.Count} target room(s). Ready to synchronize.";
                return true;
            }
            catch (System.Exception ex)
            {
                ClearMatchReview();
                StatusMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Gates every write. The global and per-target state must equal the expected signature,
        /// every captured context must still validate, and re-evaluating the target now must pick
        /// the same source with identical matching data. Any mismatch throws
        /// ParameterTransferError; the returned object is the current source instance.
        /// </summary>
        private RoomSyncData ResolveReviewedSourceForTarget(RoomSyncData targetRoom, string expectedState)
        {
            if (_reviewedState != expectedState || !_reviewedMatches.TryGetValue(targetRoom.UniqueId, out var reviewedMatch))
            {
                throw new ParameterTransferError("Room matching changed or was not reviewed. Click Review matches and inspect the source assignments before synchronizing.");
            }
            var (sourceUniqueId, reviewedState, reviewedContexts, reviewedData) = reviewedMatch;
            if (reviewedState != expectedState)
            {
                throw new ParameterTransferError("Room matching changed after review. Click Review matches before synchronizing.");
            }
            // ValidateContext is called without a room id, so each captured context is compared
            // with the one GetRoomContext builds for a null room.
            foreach (var context in reviewedContexts.Values)
                RoomParameterSynchronizerService.ValidateContext(Document, context);
            var currentState = EvaluateBestSource(targetRoom);
            var currentSource = currentState.Source;
            // Comparing MatchingData catches changes in phase, option or an enabled level, type,
            // area or name criterion even when the same source still wins.
            if (currentSource is null || currentSource.UniqueId != sourceUniqueId || MatchingData(currentSource, targetRoom) != reviewedData)
                throw new ParameterTransferError($"Room \"{targetRoom.RoomNumber} - {targetRoom.RoomName}\" no longer matches the reviewed source room. Click Review matches before synchronizing.");
            return currentSource;
        }

        public bool LastOperationCancelled { get; private set; }

        /// <summary>
        /// Writes the selected parameters from each target's reviewed source into that target, and
        /// returns true only when at least one value was written.
        /// </summary>
        public bool SynchronizeParameters(IList<RoomSyncData>? targetRooms = null)
        {
            // Rejects reentrant calls while another operation is running.
            if (IsProcessing)
                return false;

            CancelRequested = false;
            LastOperationCancelled = false;
            // Works on a copy, so later edits to TargetRooms do not affect this run.
            var targets = targetRooms?.ToList() ?? TargetRooms.ToList();
            if (SourceRooms.Count == 0 || targets.Count == 0 || SelectedParameters.Count == 0)
            {
                StatusMessage = "Please select source rooms, target rooms, and parameters to synchronize";
                return false;
            }

            IsProcessing = true;
            StatusMessage = "Synchronizing parameters...";

            Dictionary<string, object?>? outcome = null;

            try
            {
                // Metadata is refreshed before the expected signature is computed, so both reflect
                // the current model.
                RefreshMatchingMetadata();
                var expectedState = CurrentMatchStateSignature();
                var pairs = new List<(Element SourceElement, Element TargetElement)>();
                var pairRoomData = new List<(RoomSyncData SourceRoom, RoomSyncData TargetRoom)>();
                // Every target is resolved before ApplyParameterAssignments is called, so one
                // stale match aborts the run before it starts.
                foreach (var targetRoom in targets)
                {
                    var sourceRoom = ResolveReviewedSourceForTarget(targetRoom, expectedState);
                    pairs.Add((sourceRoom.Room, targetRoom.Room));
                    pairRoomData.Add((sourceRoom, targetRoom));
                }

                // A local dialog is created only when there is no external progress sink; the
                // using declaration disposes it when the try block exits.
                using var progress = StudioProgress is null
                    ? new ProgressDialog("Synchronizing room parameters ({value}/{max_value})", true, 1, UiApplication?.MainWindowHandle)
                    : null;
                outcome = RoomParameterSynchronizerService.ApplyParameterAssignments(
                    Document,
                    pairs,
                    SelectedParameters,
                    "Room Parameter Synchronization",
                    (sourceElement, targetElement) =>
                    {
                        // Runs before each pair's commit. It refreshes room data, finds the pair
                        // again by element id values, re-resolves it and throws if the reviewed
                        // source changed.
                        RefreshMatchingMetadata();
                        var pair = pairRoomData.FirstOrDefault(p =>
                            Ids.Value(p.SourceRoom.Id) == Ids.Value(sourceElement.Id) &&
                            Ids.Value(p.TargetRoom.Id) == Ids.Value(targetElement.Id));
                        if (pair.TargetRoom is not null)
                        {
                            var currentSource = ResolveReviewedSourceForTarget(pair.TargetRoom, expectedState);
                            if (currentSource.UniqueId != pair.SourceRoom.UniqueId)
                                throw new ParameterTransferError($"Room \"{pair.TargetRoom.RoomNumber} - {pair.TargetRoom.RoomName}\" changed matching state before commit.");
                        }
                    },
                    false,
                    () =>
                    {
                        // Continue check: throws InvalidOperationException when the active
                        // document is no longer this one, revalidates every reviewed target's
                        // captured contexts, then returns true if CancelRequested, the dialog's
                        // Cancelled flag or StudioCancelled is set.
                        var document = UiApplication?.ActiveUIDocument?.Document;
                        if (document is null || !document.Equals(Document))
                            throw new System.InvalidOperationException("The reviewed room document is no longer active.");
                        foreach (var targetRoom in targets)
                        {
                            if (!_reviewedMatches.TryGetValue(targetRoom.UniqueId, out var reviewedMatch))
                                continue;
                            foreach (var context in reviewedMatch.Contexts.Values)
                            {
                                RoomParameterSynchronizerService.ValidateContext(Document, context);
                            }
                        }

                        return CancelRequested || progress?.Cancelled == true || StudioCancelled?.Invoke() == true;
                    },
                    (current, total) =>
                    {
                        // Only one of these receivers is non-null, since the dialog exists only
                        // when StudioProgress is null.
                        progress?.UpdateProgress(current, total);
                        StudioProgress?.Invoke(current, total);
                    });

                // Target rows are refreshed so the list shows the values just written.
                foreach (var room in targets)
                    room.Update();

                SaveCurrentSettings();
                // Missing counts fall back to 0, while unchanged and unset are read directly from
                // the outcome keys.
                var updatedCount = outcome.TryGetValue("updated", out var updated)
                    ? System.Convert.ToInt32(updated, System.Globalization.CultureInfo.InvariantCulture)
                    : 0;
                var targetCount = outcome.TryGetValue("targets", out var targetValue)
                    ? System.Convert.ToInt32(targetValue, System.Globalization.CultureInfo.InvariantCulture)
                    : 0;
                StatusMessage = $"Committed {updatedCount} values across {targetCount} rooms; {outcome["unchanged"]} unchanged, {outcome["unset"]} unset source values skipped.";
                // The review is cleared after every finished run, so another synchronization needs
                // a fresh review.
                ClearMatchReview();
                return updatedCount > 0;
            }
            catch (System.OperationCanceledException cancelled)
            {
                // Cancellation sets LastOperationCancelled and shows the exception message when it
                // has one.
                LastOperationCancelled = true;
                ClearMatchReview();
                StatusMessage = string.IsNullOrWhiteSpace(cancelled.Message)
                    ? "Cancelled. All parameter changes were rolled back."
                    : cancelled.Message;
                return false;
            }
            catch (ParameterTransferError error)
            {
                ClearMatchReview();
                // Transfer errors are prefixed with the text from
                // Transactions.FailureRetentionMessage.
                StatusMessage = Transactions.FailureRetentionMessage(error) + " " + error.Message;
                return false;
            }
            catch (System.Exception ex)
            {
                ClearMatchReview();
                // outcome is still null if the failure happened before ApplyParameterAssignments
                // returned.
                StatusMessage = Transactions.OperationFailureMessage(ex, outcome);
                return false;
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>
        /// Lets the user pick one element; only rooms with positive area and a location are
        /// accepted. An existing Rooms entry with the same id value is reused, so list membership
        /// checks see the same instance.
        /// </summary>
        public RoomSyncData? PickRoomFromModel(string promptMessage = "Select a room")
        {
            if (UiDocument?.Selection is null)
            {
                StatusMessage = "Interactive room picking is unavailable without an active UI document.";
                return null;
            }

            try
            {
                var filter = new RoomElementSelectionFilter();
                var reference = UiDocument.Selection.PickObject(
                    Autodesk.Revit.UI.Selection.ObjectType.Element,
                    filter,
                    promptMessage);

                if (reference is not null)
                {
                    var elementId = reference.ElementId;
                    if (Document.GetElement(elementId) is Autodesk.Revit.DB.Architecture.Room room
                        && room.Area > 0
                        && room.Location != null)
                    {
                        var roomData = Rooms.FirstOrDefault(r => Ids.Value(r.Id) == Ids.Value(room.Id)) ?? new RoomSyncData(room, Document);
                        return roomData;
                    }
                }

                return null;
            }
            catch (System.Exception ex)
            {
                // Any exception whose message contains "cancel" is reported as a cancelled pick
                // rather than an error.
                if ((ex.Message ?? string.Empty).IndexOf("cancel", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    StatusMessage = "Room selection cancelled.";
                    return null;
                }

                StatusMessage = "Error picking room: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Adds a picked room as a target. Sources and existing targets are refused, and a real
        /// addition clears the review.
        /// </summary>
        public bool AddTargetRoomFromModel()
        {
            var room = PickRoomFromModel("Select target room");
            if (room is not null)
            {
                if (SourceRooms.Contains(room))
                {
                    StatusMessage = "Selected room is already a source room";
                    return false;
                }
                if (!TargetRooms.Contains(room))
                {
                    TargetRooms.Add(room);
                    ClearMatchReview();
                    StatusMessage = $"Added target room {room.RoomNumber} - {room.RoomName}. Click Review matches before synchronizing.";
                    return true;
                }
                StatusMessage = "Selected room is already in target rooms";
            }
            return false;
        }

        /// <summary>
        /// Adds a picked room as a source, first removing it from the targets. The parameter list
        /// is rebuilt because the source scope changed.
        /// </summary>
        public bool AddSourceRoomFromModel()
        {
            var room = PickRoomFromModel("Select source room");
            if (room is not null)
            {
                if (TargetRooms.Contains(room))
                {
                    TargetRooms.Remove(room);
                }

                if (!SourceRooms.Contains(room))
                {
                    SourceRooms.Add(room);
                    ClearMatchReview();
                    RefreshAvailableParameters();
                    StatusMessage = $"Added room {room.RoomNumber} - {room.RoomName} to source rooms";
                    return true;
                }
                StatusMessage = "Selected room is already in source rooms";
            }

            return false;
        }

        /// <summary>
        /// Moves each valid selected room into the sources, taking it out of the targets. The
        /// review and parameters are reset only when at least one room was added.
        /// </summary>
        public bool AddSourceFromSelectedElements()
        {
            if (UiDocument?.Selection is null)
            {
                StatusMessage = "No active UI document selection available";
                return false;
            }

            var selectedIds = UiDocument.Selection.GetElementIds();
            if (selectedIds is null || selectedIds.Count == 0)
            {
                StatusMessage = "No elements selected in Revit";
                return false;
            }

            int addedCount = 0;
            foreach (var id in selectedIds)
            {
                var element = Document.GetElement(id);
                if (element is Autodesk.Revit.DB.Architecture.Room room
                    && room.Area > 0
                    && room.Location != null)
                {
                    var roomData = Rooms.FirstOrDefault(r => Ids.Value(r.Id) == Ids.Value(room.Id)) ?? new RoomSyncData(room, Document);
                    if (TargetRooms.Contains(roomData))
                        TargetRooms.Remove(roomData);
                    if (!SourceRooms.Contains(roomData))
                    {
                        SourceRooms.Add(roomData);
                        addedCount++;
                    }
                }
            }

            if (addedCount > 0)
            {
                ClearMatchReview();
                RefreshAvailableParameters();
                StatusMessage = $"Added {addedCount} rooms to source rooms";
                return true;
            }
            else
            {
                StatusMessage = "No valid rooms found in selection or all selected rooms are already in source rooms";
                return false;
            }
        }

        /// <summary>
        /// Adds valid selected rooms as targets, skipping any that is already a source or a target.
        /// </summary>
        public bool AddTargetFromSelectedElements()
        {
            if (UiDocument?.Selection is null)
            {
                StatusMessage = "No active UI document selection available";
                return false;
            }

            var selectedIds = UiDocument.Selection.GetElementIds();
            if (selectedIds is null || selectedIds.Count == 0)
            {
                StatusMessage = "No elements selected in Revit";
                return false;
            }

            int addedCount = 0;
            foreach (var id in selectedIds)
            {
                var element = Document.GetElement(id);
                if (element is Autodesk.Revit.DB.Architecture.Room room
                    && room.Area > 0
                    && room.Location != null)
                {
                    var roomData = Rooms.FirstOrDefault(r => Ids.Value(r.Id) == Ids.Value(room.Id)) ?? new RoomSyncData(room, Document);
                    if (!SourceRooms.Contains(roomData) && !TargetRooms.Contains(roomData))
                    {
                        TargetRooms.Add(roomData);
                        addedCount++;
                    }
                }
            }

            if (addedCount > 0)
            {
                ClearMatchReview();
                StatusMessage = $"Added {addedCount} target room(s). Click Review matches before synchronizing.";
                return true;
            }
            else
            {
                StatusMessage = "No valid rooms found in selection or all selected rooms are already in source/target rooms";
                return false;
            }
        }

        /// <summary>
        /// Drops only this target's review entry; the other entries and _reviewedState stay valid
        /// because targets are not part of the signature.
        /// </summary>
        public bool RemoveTargetRoom(RoomSyncData roomData)
        {
            if (roomData != null && TargetRooms.Contains(roomData))
            {
                TargetRooms.Remove(roomData);
                _reviewedMatches.Remove(roomData.UniqueId);
                StatusMessage = $"Removed room {roomData.RoomNumber} - {roomData.RoomName} from target rooms";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sources are part of the signature, so removing one clears all reviews and rebuilds the
        /// parameter list.
        /// </summary>
        public bool RemoveSourceRoom(RoomSyncData roomData)
        {
            if (roomData != null && SourceRooms.Contains(roomData))
            {
                SourceRooms.Remove(roomData);
                ClearMatchReview();
                RefreshAvailableParameters();
                StatusMessage = $"Removed room {roomData.RoomNumber} - {roomData.RoomName} from source rooms";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inputs captured by MatchingData: identity, phase and option always, and each optional
        /// criterion only while it is enabled, so a disabled criterion serializes as null.
        /// </summary>
        private object?[] RoomMatchingInputs(RoomSyncData room) => new object?[]
        {
            room.UniqueId,
            room.Context.PhaseUid,
            room.Context.OptionUid,
            _useLevelFilter ? room.LevelUniqueId : null,
            _useTypeFilter ? room.TypeIdentity : null,
            _useAreaFilter ? room.Area : null
        };
    }
}
