/*
 * Holds one schedule row as a change-notifying object for a data grid: room identity, level, area,
 * perimeter, text finish values, per-finish owned counts and review status, and a selected type
 * for each of the floor, wall, ceiling and skirting finishes. Each finish keeps a name-to-id map,
 * an id-to-option map, a list of option names, a selected name and a selected id. The Available
 * lists are built on every read by BuildOptionItems from the option names and both maps. Selecting
 * by name clears the stored id, so the id getter resolves it through the name map. Selecting by id
 * is checked against the id-to-option map and rewrites the name, so the maps should be filled
 * before ids are set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace Veltavex.Shared.Revit
{
    /// <summary>
    /// Schedule row with explicit UI-selected FloorFinish, WallFinish, SkirtingFinish, CeilingFinish type values.
    /// </summary>
    public sealed class ScheduleDataItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Divider entry for the option lists: the Selected*Type setters ignore it, and
        /// BuildOptionItems emits a null placeholder at its position.
        /// </summary>
        public const string SeparatorItem = "───────────────";
        public event PropertyChangedEventHandler PropertyChanged;
        
        public object NativeRoom { get; set; }
        
        /// <summary>
        /// Starts true, so a new row starts out checked.
        /// </summary>
        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            set 
            { 
                if (_isSelected != value) 
                { 
                    _isSelected = value; 
                    OnPropertyChanged(); 
                } 
            }
        }
        
        private string _roomName = string.Empty;
        public string RoomName
        {
            get => _roomName;
            set 
            { 
                if (_roomName != value) 
                { 
                    // Null is stored as an empty string, so the getter never returns null; the
                    // same holds for RoomNumber, RoomDepartment and the four finish text
                    // properties.
                    _roomName = value ?? string.Empty; 
                    OnPropertyChanged(); 
                } 
            }
        }
        
        private string _roomNumber = string.Empty;
        public string RoomNumber
        {
            get => _roomNumber;
            set 
            { 
                if (_roomNumber != value) 
                { 
                    _roomNumber = value ?? string.Empty; 
                    OnPropertyChanged(); 
                } 
            }
        }
        
        private string _roomDepartment = string.Empty;
        public string RoomDepartment
        {
            get => _roomDepartment;
            set 
            { 
                if (_roomDepartment != value) 
                { 
                    _roomDepartment = value ?? string.Empty; 
                    OnPropertyChanged(); 
                } 
            }
        }
        
        private long _roomId;
        /// <summary>
        /// Long ID of the Revit room this row came from. 0 if unknown (e.g., manually added row).
        /// </summary>
        public long RoomId
        {
            get => _roomId;
            set
            {
                if (_roomId != value)
                {
                    _roomId = value;
                    OnPropertyChanged();
                }
            }
        }
        
        /// <summary>Stable room identity from Revit.</summary>
        public string RoomUniqueId { get; set; } = "";

        /// <summary>
        /// Keys use ordinal comparison, so parameter names are case-sensitive; this class only
        /// exposes the dictionary and never fills it.
        /// </summary>
        public Dictionary<string, string> RawParameters { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Name-to-id map used as a fallback by BuildOptionItems and by ResolveSelectedFloorTypeId;
        /// only ids above zero count, and name lookups are ordinal and case-sensitive.
        /// </summary>
        public Dictionary<string, long> FloorTypeIdsByName { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// The offered floor choices: SelectedFloorTypeId accepts only these keys, and
        /// BuildOptionItems lists every value whose Name matches an option name. Each value must
        /// have a non-null Id, because the sort reads Id.Value.
        /// </summary>
        public Dictionary<long, FinishTypeOptionItem> FloorTypesById { get; } = new();

        /// <summary>
        /// The wall, skirting and ceiling pairs below play the same two roles as the floor pair
        /// above, for their own finish.
        /// </summary>
        public Dictionary<string, long> WallTypeIdsByName { get; } = new(StringComparer.Ordinal);
        public Dictionary<long, FinishTypeOptionItem> WallTypesById { get; } = new();

        public Dictionary<string, long> SkirtingTypeIdsByName { get; } = new(StringComparer.Ordinal);
        public Dictionary<long, FinishTypeOptionItem> SkirtingTypesById { get; } = new();

        public Dictionary<string, long> CeilingTypeIdsByName { get; } = new(StringComparer.Ordinal);
        public Dictionary<long, FinishTypeOptionItem> CeilingTypesById { get; } = new();

        private string _levelName = "No Level";
        public string LevelName
        {
            get => _levelName;
            set
            {
                if (_levelName != value)
                {
                    // Null, empty or whitespace input is stored as "No Level", so the getter never
                    // returns blank text.
                    _levelName = string.IsNullOrWhiteSpace(value) ? "No Level" : value;
                    OnPropertyChanged();
                }
            }
        }

        private double _areaSqm;
        public double AreaSqm
        {
            get => _areaSqm;
            set 
            { 
                // Changes of 1e-9 or less count as equal and raise nothing, e.g. setting 12.5
                // while 12.5000000001 is stored leaves the old value in place.
                if (Math.Abs(_areaSqm - value) > 0.000000001) 
                { 
                    _areaSqm = value; 
                    OnPropertyChanged(); 
                } 
            }
        }

        private double _perimeterMm;
        public double PerimeterMm
        {
            get => _perimeterMm;
            set 
            { 
                // Same tolerance as AreaSqm.
                if (Math.Abs(_perimeterMm - value) > 0.000000001) 
                { 
                    _perimeterMm = value; 
                    OnPropertyChanged(); 
                } 
            }
        }
        
        // The text finish values read from / staged into the Revit room parameters.
        private string _floorFinish = string.Empty;
        public string FloorFinish
        {
            get => _floorFinish;
            set
            {
                if (_floorFinish != value)
                {
                    _floorFinish = value ?? string.Empty;
                    OnPropertyChanged();
                }
            }
        }

        private string _wallFinish = string.Empty;
        public string WallFinish
        {
            get => _wallFinish;
            set
            {
                if (_wallFinish != value)
                {
                    _wallFinish = value ?? string.Empty;
                    OnPropertyChanged();
                }
            }
        }

        private string _ceilingFinish = string.Empty;
        public string CeilingFinish
        {
            get => _ceilingFinish;
            set
            {
                if (_ceilingFinish != value)
                {
                    _ceilingFinish = value ?? string.Empty;
                    OnPropertyChanged();
                }
            }
        }

        private string _skirtingFinish = string.Empty;
        public string SkirtingFinish
        {
            get => _skirtingFinish;
            set
            {
                if (_skirtingFinish != value)
                {
                    _skirtingFinish = value ?? string.Empty;
                    OnPropertyChanged();
                }
            }
        }

        // Selected finish types in the datagrid combobox
        private string _selectedFloorType;
        public string SelectedFloorType
        {
            get => _selectedFloorType;
            set
            {
                // If the grid picks the divider, normalized equals the current value, the
                // inequality check fails, and the selection stays as it was.
                string normalized = value == SeparatorItem ? this._selectedFloorType : value;
                if (_selectedFloorType != normalized)
                {
                    _selectedFloorType = normalized;
                    // Clearing the explicit id makes the SelectedFloorTypeId getter look up the
                    // new name. Without it, a row that had id 5 for "A" would keep returning 5
                    // after the name changed to "B".
                    _selectedFloorTypeId = null;
                    OnPropertyChanged();
                    // The resolved id depends on the name, so bindings on SelectedFloorTypeId are
                    // told to re-read it.
                    OnPropertyChanged(nameof(SelectedFloorTypeId));
                }
            }
        }

        private string _selectedWallType;
        public string SelectedWallType
        {
            get => _selectedWallType;
            set
            {
                // Same divider handling, id reset and double notification as SelectedFloorType.
                string normalized = value == SeparatorItem ? this._selectedWallType : value;
                if (_selectedWallType != normalized)
                {
                    _selectedWallType = normalized;
                    _selectedWallTypeId = null;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SelectedWallTypeId));
                }
            }
        }

        private string _selectedCeilingType;
        public string SelectedCeilingType
        {
            get => _selectedCeilingType;
            set
            {
                // Same divider handling, id reset and double notification as SelectedFloorType.
                string normalized = value == SeparatorItem ? this._selectedCeilingType : value;
                if (_selectedCeilingType != normalized)
                {
                    _selectedCeilingType = normalized;
                    _selectedCeilingTypeId = null;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SelectedCeilingTypeId));
                }
            }
        }

        private string _selectedSkirtingType;
        public string SelectedSkirtingType
        {
            get => _selectedSkirtingType;
            set
            {
                // Same divider handling, id reset and double notification as SelectedFloorType.
                string normalized = value == SeparatorItem ? this._selectedSkirtingType : value;
                if (_selectedSkirtingType != normalized)
                {
                    _selectedSkirtingType = normalized;
                    _selectedSkirtingTypeId = null;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SelectedSkirtingTypeId));
                }
            }
        }

        // Options for the datagrid comboboxes
        private List<string> _floorTypeOptions = new();
        public List<string> FloorTypeOptions
        {
            get => _floorTypeOptions;
            set
            {
                // Null becomes an empty list. The setter raises on every assignment, even of the
                // same list; changing the list in place raises nothing.
                _floorTypeOptions = value ?? new List<string>();
                OnPropertyChanged();
                // AvailableFloorTypes is computed from this list, so its binding is refreshed as
                // well.
                OnPropertyChanged(nameof(AvailableFloorTypes));
            }
        }

        private List<string> _wallTypeOptions = new();
        public List<string> WallTypeOptions
        {
            get => _wallTypeOptions;
            set
            {
                _wallTypeOptions = value ?? new List<string>();
                OnPropertyChanged();
                OnPropertyChanged(nameof(AvailableWallTypes));
            }
        }

        private List<string> _ceilingTypeOptions = new();
        public List<string> CeilingTypeOptions
        {
            get => _ceilingTypeOptions;
            set
            {
                _ceilingTypeOptions = value ?? new List<string>();
                OnPropertyChanged();
                OnPropertyChanged(nameof(AvailableCeilingTypes));
            }
        }

        private List<string> _skirtingTypeOptions = new();
        public List<string> SkirtingTypeOptions
        {
            get => _skirtingTypeOptions;
            set
            {
                _skirtingTypeOptions = value ?? new List<string>();
                OnPropertyChanged();
                OnPropertyChanged(nameof(AvailableSkirtingTypes));
            }
        }

        /// <summary>
        /// Shows the id with invariant formatting when it is positive, e.g. 123456 gives "123456",
        /// and shows "-" for zero or negative ids.
        /// </summary>
        public string RoomElementIdDisplay => _roomId > 0 ? _roomId.ToString(CultureInfo.InvariantCulture) : "-";
        
        /// <summary>
        /// Only positive ids count as a linked room element.
        /// </summary>
        public bool HasRoomElement => _roomId > 0;

        // Legacy aliases for compatibility (all map to the same finish properties)
        public string FloorTypeCode
        {
            get => FloorFinish;
            set => FloorFinish = value;
        }

        public string WallTypeCode
        {
            get => WallFinish;
            set => WallFinish = value;
        }

        public string CeilingTypeCode
        {
            get => CeilingFinish;
            set => CeilingFinish = value;
        }

        public string SkirtingTypeCode
        {
            get => SkirtingFinish;
            set => SkirtingFinish = value;
        }

        private int _ownedWallsCount;
        public int OwnedWallsCount
        {
            get => _ownedWallsCount;
            set
            {
                if (_ownedWallsCount != value)
                {
                    // Negative input is stored as zero, e.g. -3 becomes 0; the same clamp applies
                    // to the other three counts.
                    _ownedWallsCount = Math.Max(0, value);
                    OnPropertyChanged();
                    // OwnedTotalCount is derived from all four counts, so each count setter also
                    // raises it.
                    OnPropertyChanged(nameof(OwnedTotalCount));
                }
            }
        }

        private int _ownedSkirtingCount;
        public int OwnedSkirtingCount
        {
            get => _ownedSkirtingCount;
            set
            {
                if (_ownedSkirtingCount != value)
                {
                    _ownedSkirtingCount = Math.Max(0, value);
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(OwnedTotalCount));
                }
            }
        }

        private int _ownedFloorsCount;
        public int OwnedFloorsCount
        {
            get => _ownedFloorsCount;
            set
            {
                if (_ownedFloorsCount != value)
                {
                    _ownedFloorsCount = Math.Max(0, value);
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(OwnedTotalCount));
                }
            }
        }

        private int _ownedCeilingsCount;
        public int OwnedCeilingsCount
        {
            get => _ownedCeilingsCount;
            set
            {
                if (_ownedCeilingsCount != value)
                {
                    _ownedCeilingsCount = Math.Max(0, value);
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(OwnedTotalCount));
                }
            }
        }

        /// <summary>
        /// Computed on each read, not stored, e.g. 2 walls, 1 skirting, 1 floor and 0 ceilings give
        /// 4.
        /// </summary>
        public int OwnedTotalCount => _ownedWallsCount + _ownedSkirtingCount + _ownedFloorsCount + _ownedCeilingsCount;

        private string _ownedStatus = "New";
        public string OwnedStatus
        {
            get => _ownedStatus;
            set
            {
                if (_ownedStatus != value)
                {
                    // Blank input falls back to "New", the same as the initial value.
                    _ownedStatus = string.IsNullOrWhiteSpace(value) ? "New" : value;
                    OnPropertyChanged();
                }
            }
        }

        private List<string> _ownedReviewReasons = new();
        public List<string> OwnedReviewReasons
        {
            get => _ownedReviewReasons;
            set
            {
                // Null becomes an empty list. Assigning always raises, but adding to or removing
                // from the list in place does not.
                _ownedReviewReasons = value ?? new List<string>();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each read builds a new list, so a binding that reads it twice gets different objects
        /// with equal contents.
        /// </summary>
        public List<FinishTypeOptionItem> AvailableFloorTypes => BuildOptionItems(_floorTypeOptions, FloorTypeIdsByName, FloorTypesById);

        public List<FinishTypeOptionItem> AvailableWallTypes => BuildOptionItems(_wallTypeOptions, WallTypeIdsByName, WallTypesById);

        public List<FinishTypeOptionItem> AvailableCeilingTypes => BuildOptionItems(_ceilingTypeOptions, CeilingTypeIdsByName, CeilingTypesById);

        public List<FinishTypeOptionItem> AvailableSkirtingTypes => BuildOptionItems(_skirtingTypeOptions, SkirtingTypeIdsByName, SkirtingTypesById);

        /// <summary>
        /// Turns option names into grid items in order. A blank name or the divider adds null.
        /// Otherwise, every offered item with that exact Name is added in ascending Id order; if
        /// there is none, a positive id from idMap yields a new item; otherwise the name is
        /// dropped. Example: names ["Tile", divider, "Carpet", "X"], offered Tile ids 7 and 3,
        /// idMap Carpet→9 gives [Tile#3, Tile#7, null, Carpet#9], and "X" is dropped.
        /// </summary>
        private static List<FinishTypeOptionItem> BuildOptionItems(
            List<string> names,
            Dictionary<string, long> idMap,
            Dictionary<long, FinishTypeOptionItem> offered)
        {
            // The capacity is only a starting size; the result grows past it when one name matches
            // several offered items, and shrinks when names are dropped.
            var result = new List<FinishTypeOptionItem>(names.Count);
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name) || name == SeparatorItem)
                {
                    result.Add(null);
                    continue;
                }

                // Scans every offered value once per name, so a name listed twice in names adds
                // its matches twice.
                var offeredMatches = offered.Values
                    .Where(item => item.Name == name)
                    .OrderBy(item => item.Id!.Value)
                    .ToList();
                if (offeredMatches.Count > 0)
                    result.AddRange(offeredMatches);
                else if (idMap.TryGetValue(name, out var id) && id > 0)
                    result.Add(new FinishTypeOptionItem(name, id));
            }

            return result;
        }

        /// <summary>
        /// Explicit id set through SelectedFloorTypeId; null means the id is derived from the
        /// selected name instead.
        /// </summary>
        private long? _selectedFloorTypeId;
        public long? SelectedFloorTypeId
        {
            get => ResolveSelectedFloorTypeId();
            set
            {
                // A null value is accepted and clears both the id and the name; any non-null id
                // missing from FloorTypesById throws before any state changes.
                if (value.HasValue && !FloorTypesById.ContainsKey(value.Value))
                    throw new System.ArgumentException("Selected Floor type is outside the offered choices");

                _selectedFloorTypeId = value;
                // Writes the backing field directly instead of going through SelectedFloorType,
                // because that setter would clear the id that was just stored.
                _selectedFloorType = value.HasValue && FloorTypesById.TryGetValue(value.Value, out var floorType)
                    ? floorType.Name
                    : null;
                // Both notifications fire on every successful assignment, even when nothing
                // changed.
                OnPropertyChanged(nameof(SelectedFloorTypeId));
                OnPropertyChanged(nameof(SelectedFloorType));
            }
        }

        /// <summary>
        /// Returns the explicit id first. Otherwise it returns null for a blank name, and otherwise
        /// the name-map id only when it is above zero. For example, a name "Tile" mapped to 0, or a
        /// name not in the map, gives null.
        /// </summary>
        public long? ResolveSelectedFloorTypeId()
        {
            if (_selectedFloorTypeId.HasValue) return _selectedFloorTypeId;
            if (string.IsNullOrWhiteSpace(_selectedFloorType)) return null;
            return FloorTypeIdsByName.TryGetValue(_selectedFloorType, out var id) && id > 0 ? id : null;
        }

        private long? _selectedWallTypeId;
        public long? SelectedWallTypeId
        {
            get => ResolveSelectedWallTypeId();
            set
            {
                // Same validation, name rewrite and notifications as SelectedFloorTypeId, against
                // WallTypesById.
                if (value.HasValue && !WallTypesById.ContainsKey(value.Value))
                    throw new System.ArgumentException("Selected Wall type is outside the offered choices");

                _selectedWallTypeId = value;
                _selectedWallType = value.HasValue && WallTypesById.TryGetValue(value.Value, out var wallType)
                    ? wallType.Name
                    : null;
                OnPropertyChanged(nameof(SelectedWallTypeId));
                OnPropertyChanged(nameof(SelectedWallType));
            }
        }

        /// <summary>
        /// Same order as ResolveSelectedFloorTypeId: explicit id, then a positive id from
        /// WallTypeIdsByName, else null.
        /// </summary>
        public long? ResolveSelectedWallTypeId()
        {
            if (_selectedWallTypeId.HasValue) return _selectedWallTypeId;
            if (string.IsNullOrWhiteSpace(_selectedWallType)) return null;
            return WallTypeIdsByName.TryGetValue(_selectedWallType, out var id) && id > 0 ? id : null;
        }

        private long? _selectedCeilingTypeId;
        public long? SelectedCeilingTypeId
        {
            get => ResolveSelectedCeilingTypeId();
            set
            {
                // Same validation, name rewrite and notifications as SelectedFloorTypeId, against
                // CeilingTypesById.
                if (value.HasValue && !CeilingTypesById.ContainsKey(value.Value))
                    throw new System.ArgumentException("Selected Ceiling type is outside the offered choices");

                _selectedCeilingTypeId = value;
                _selectedCeilingType = value.HasValue && CeilingTypesById.TryGetValue(value.Value, out var ceilingType)
                    ? ceilingType.Name
                    : null;
                OnPropertyChanged(nameof(SelectedCeilingTypeId));
                OnPropertyChanged(nameof(SelectedCeilingType));
            }
        }

        /// <summary>
        /// Same order as ResolveSelectedFloorTypeId: explicit id, then a positive id from
        /// CeilingTypeIdsByName, else null.
        /// </summary>
        public long? ResolveSelectedCeilingTypeId()
        {
            if (_selectedCeilingTypeId.HasValue) return _selectedCeilingTypeId;
            if (string.IsNullOrWhiteSpace(_selectedCeilingType)) return null;
            return CeilingTypeIdsByName.TryGetValue(_selectedCeilingType, out var id) && id > 0 ? id : null;
        }

        private long? _selectedSkirtingTypeId;
        public long? SelectedSkirtingTypeId
        {
            get => ResolveSelectedSkirtingTypeId();
            set
            {
                // Same validation, name rewrite and notifications as SelectedFloorTypeId, against
                // SkirtingTypesById.
                if (value.HasValue && !SkirtingTypesById.ContainsKey(value.Value))
                    throw new System.ArgumentException("Selected Skirting type is outside the offered choices");

                _selectedSkirtingTypeId = value;
                _selectedSkirtingType = value.HasValue && SkirtingTypesById.TryGetValue(value.Value, out var skirtingType)
                    ? skirtingType.Name
                    : null;
                OnPropertyChanged(nameof(SelectedSkirtingTypeId));
                OnPropertyChanged(nameof(SelectedSkirtingType));
            }
        }

        /// <summary>
        /// Same order as ResolveSelectedFloorTypeId: explicit id, then a positive id from
        /// SkirtingTypeIdsByName, else null.
        /// </summary>
        public long? ResolveSelectedSkirtingTypeId()
        {
            if (_selectedSkirtingTypeId.HasValue) return _selectedSkirtingTypeId;
            if (string.IsNullOrWhiteSpace(_selectedSkirtingType)) return null;
            return SkirtingTypeIdsByName.TryGetValue(_selectedSkirtingType, out var id) && id > 0 ? id : null;
        }

        /// <summary>
        /// With no argument, CallerMemberName supplies the calling property's name; derived
        /// properties are passed by name. The null-conditional call makes this a no-op when nothing
        /// is subscribed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
