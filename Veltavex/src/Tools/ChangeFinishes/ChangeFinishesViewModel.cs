/*
 * Holds the state behind the finish-changing view. MasterRows keeps every element row, and
 * SetMasterRows replaces it and rebuilds the level list. RebuildFilteredCollections then splits
 * the rows for the chosen level into wall, floor, ceiling and all-element collections. Setting
 * SelectedLevel triggers the same rebuild, and the setters skip unchanged values so bound views
 * refresh only on real changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.ChangeFinishes;

public sealed class ChangeFinishesViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Sentinel meaning no level filter; it is kept as the first entry of Levels.
    /// </summary>
    public const string AllLevelsLabel = "All Levels";

    private string _selectedSchedule;
    private string _selectedLevel = AllLevelsLabel;
    private int _selectedElementCount;
    private string _statusMessage = "Ready";
    private string _selectedElementInfo = "No elements selected.";

    public ObservableCollection<string> Schedules { get; } = new();
    public ObservableCollection<string> Levels { get; } = new() { AllLevelsLabel };

    public ObservableCollection<string> WallFinishes { get; } = new();
    public ObservableCollection<string> FloorFinishes { get; } = new();
    public ObservableCollection<string> CeilingFinishes { get; } = new();

    public ObservableCollection<ChangeFinishesRow> WallElements { get; } = new();
    public ObservableCollection<ChangeFinishesRow> FloorElements { get; } = new();
    public ObservableCollection<ChangeFinishesRow> CeilingElements { get; } = new();
    public ObservableCollection<ChangeFinishesRow> AllElements { get; } = new();
    /// <summary>
    /// Unfiltered source for the four observable collections, so changes to it must go through
    /// SetMasterRows or be followed by RebuildFilteredCollections.
    /// </summary>
    public List<ChangeFinishesRow> MasterRows { get; } = new();

    public string SelectedSchedule
    {
        get => _selectedSchedule;
        set
        {
            if (_selectedSchedule == value) return;
            _selectedSchedule = value;
            OnPropertyChanged(nameof(SelectedSchedule));
        }
    }

    public string SelectedLevel
    {
        get => _selectedLevel;
        set
        {
            // A null or blank selection falls back to All Levels, so clearing the choice shows
            // every row rather than none.
            var next = string.IsNullOrWhiteSpace(value) ? AllLevelsLabel : value;
            if (_selectedLevel == next) return;
            _selectedLevel = next;
            OnPropertyChanged(nameof(SelectedLevel));
            RebuildFilteredCollections();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            if (_statusMessage == value) return;
            _statusMessage = value ?? string.Empty;
            OnPropertyChanged(nameof(StatusMessage));
        }
    }

    public string SelectedElementInfo
    {
        get => _selectedElementInfo;
        set
        {
            if (_selectedElementInfo == value) return;
            _selectedElementInfo = value ?? string.Empty;
            OnPropertyChanged(nameof(SelectedElementInfo));
        }
    }

    /// <summary>
    /// These counts are computed, so RebuildFilteredCollections raises their change notifications
    /// after refilling the collections.
    /// </summary>
    public int WallElementCount => WallElements.Count;
    public int FloorElementCount => FloorElements.Count;
    public int CeilingElementCount => CeilingElements.Count;
    public int SelectedElementCount
    {
        get => _selectedElementCount;
        set
        {
            if (_selectedElementCount == value) return;
            _selectedElementCount = value;
            OnPropertyChanged(nameof(SelectedElementCount));
        }
    }

    public void SetMasterRows(IEnumerable<ChangeFinishesRow> rows)
    {
        MasterRows.Clear();
        if (rows != null) MasterRows.AddRange(rows);

        // Blank levels are dropped and duplicates are removed by exact ordinal match, then the
        // list is sorted on the TurkishText.TrFold form; rows with a blank level still appear
        // under All Levels.
        var sortedLevels = MasterRows
            .Select(r => r.Level)
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(l => TurkishText.TrFold(l), StringComparer.Ordinal)
            .ToList();

        Levels.Clear();
        Levels.Add(AllLevelsLabel);
        foreach (var level in sortedLevels) Levels.Add(level);

        // A selection that no longer exists resets to All Levels. The field is written directly,
        // which bypasses the setter's early return, and the notification below is raised
        // unconditionally.
        if (!Levels.Contains(_selectedLevel))
            _selectedLevel = AllLevelsLabel;

        OnPropertyChanged(nameof(SelectedLevel));
        RebuildFilteredCollections();
    }

    public void RebuildFilteredCollections()
    {
        var useLevel = !string.IsNullOrWhiteSpace(_selectedLevel)
            && !string.Equals(_selectedLevel, AllLevelsLabel, StringComparison.Ordinal);

        WallElements.Clear();
        FloorElements.Clear();
        CeilingElements.Clear();
        AllElements.Clear();

        foreach (var row in MasterRows)
        {
            // The comparison is ordinal and case-sensitive, so "Level 1" and "level 1" count as
            // different levels.
            if (useLevel && !string.Equals(row.Level, _selectedLevel, StringComparison.Ordinal))
                continue;

            AllElements.Add(row);
            // Anything not normalized to Floor or Ceiling, including unknown types, lands in the
            // wall list. For example, a ceiling row on the selected level is added to AllElements
            // and CeilingElements.
            var type = FinishSelectionRules.NormalizeFinishCategory(row.ElementType);
            if (type == "Floor") FloorElements.Add(row);
            else if (type == "Ceiling") CeilingElements.Add(row);
            else WallElements.Add(row);
        }

        OnPropertyChanged(nameof(WallElementCount));
        OnPropertyChanged(nameof(FloorElementCount));
        OnPropertyChanged(nameof(CeilingElementCount));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
