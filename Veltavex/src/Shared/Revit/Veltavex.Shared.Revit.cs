/*
 * Decides whether a room's finish ownership records still match the model, and defines the
 * exceptions, row model and option types the finish workflow uses around that check. Inspect
 * compares a manifest dictionary against the set of owned target ids, a caller-supplied source
 * signature and each target's identity and fingerprint. It returns "new" when nothing is recorded
 * or owned, "existing" with a count when every check passes, and "review" with a reason on the
 * first mismatch. ChangeFinishesRow is a bindable row whose Status is recomputed whenever its
 * current type, schedule code or selected finish changes. FinishTypeOptionItem pairs a name with
 * an id and converts to and from plain strings.
 */
using System;
using System.Linq;

namespace Veltavex.Shared.Revit
{
    public static class FinishIdentityRules
    {
        /// <summary>
        /// A missing key yields null instead of throwing, so callers can test absent and wrongly
        /// typed values with a single as or is check.
        /// </summary>
        private static object Value(System.Collections.Generic.IDictionary<string, object> row, string key)
        {
            object value;
            return row.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure returns. For example, a null manifest
        /// with no owned ids gives ("new", 0, null), but the same null manifest with one owned id
        /// gives review.
        /// </summary>
        public static (string State, int Count, string Reason) Inspect(
            string roomUid,
            string category,
            System.Collections.Generic.IDictionary<string, object> manifest,
            System.Collections.Generic.IEnumerable<string> ownedTargets,
            System.Func<string> source,
            System.Func<string, (bool Found, System.Collections.Generic.IDictionary<string, object> Identity, System.Func<string> Fingerprint)> targetReader)
        {
            // Ordinal set, so ids differing only in case stay distinct and duplicate owned ids
            // collapse to one.
            var owned = new System.Collections.Generic.HashSet<string>(ownedTargets, System.StringComparer.Ordinal);
            if (manifest == null)
                return owned.Count > 0 ? Err("Owned finishes exist without their room manifest") : new("new", 0, null);
            // Kind and room must match exactly, and categories must itself be a dictionary, before
            // any category is looked up.
            if (Value(manifest, "kind") as string != "room_finish_manifest" || Value(manifest, "room") as string != roomUid
                || !(Value(manifest, "categories") is System.Collections.Generic.IDictionary<string, object> cats))
                return Err("Room ownership metadata is missing or incompatible");
            var entryValue = Value(cats, category);
            // A category never recorded is only "new" when nothing is owned; owned finishes
            // without a record go to review.
            if (entryValue == null)
                return owned.Count > 0 ? Err("Owned finishes have no matching category manifest") : new("new", 0, null);
            // Targets must be a List<object> specifically; any other collection type fails this
            // check.
            if (!(entryValue is System.Collections.Generic.IDictionary<string, object> entry)
                || !(Value(entry, "targets") is System.Collections.Generic.List<object> targets))
                return Err("Finish category metadata is incomplete");
            // The source signature is read once, before any per-target work, so a changed room or
            // finish type stops the check early.
            if (source() != Value(entry, "source") as string)
                return Err("Room geometry, constraints, or selected finish type changed");
            // Non-dictionary entries are skipped here, and a missing or non-string uid becomes a
            // null entry.
            var stored = new System.Collections.Generic.HashSet<string>(
                targets.OfType<System.Collections.Generic.IDictionary<string, object>>()
                    .Select(t => Value(t, "uid") as string), System.StringComparer.Ordinal);
            // The count comparison catches duplicate uids and skipped entries: targets with uids
            // "a" and "a" give a stored count of 1 against 2, so the room goes to review. An empty
            // target list also goes to review.
            if (stored.Count == 0 || stored.Count != targets.Count || !owned.SetEquals(stored))
                return Err("Owned finishes were deleted, copied, or had ownership changed");
            // Every entry reaching this loop is a dictionary, because a non-dictionary entry would
            // have made the counts differ above.
            foreach (var tDict in targets.Cast<System.Collections.Generic.IDictionary<string, object>>())
            {
                var uid = (string)tDict["uid"];
                var target = targetReader(uid);
                // The target's identity must serialize to exactly the same text as this record, so
                // an extra key, another role or a version other than 1 sends the room to review.
                var expected = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["version"] = 1,
                    ["kind"] = "room_finish_target",
                    ["room"] = roomUid,
                    ["category"] = category,
                    ["role"] = Value(tDict, "role"),
                };
                if (!target.Found || Core.Json.Dumps(target.Identity, null, 128) != Core.Json.Dumps(expected, null, 128))
                    return Err("An owned finish is missing or its ownership changed");
                string fingerprint;
                // The fingerprint delegate is only called after the identity matches.
                // ArgumentException, including the two finish exceptions below that derive from
                // it, becomes a review reason; other exceptions propagate to the caller.
                try { fingerprint = target.Fingerprint(); }
                catch (System.ArgumentException ex) { return Err("Owned finish geometry needs review: " + ex.Message); }
                if (fingerprint != Value(tDict, "fingerprint") as string)
                    return Err("An owned finish was modified; review its geometry, type, and parameters");
            }
            // The count is the number of distinct stored uids, which equals the number of targets
            // checked.
            return ("existing", stored.Count, null);
        }

        /// <summary>
        /// Every failure reports count zero with the "review" state.
        /// </summary>
        internal static (string State, int Count, string Reason) Err(string reason) => ("review", 0, reason);
    }

    /// <summary>
    /// Derives from OperationCanceledException, so handlers catching cancellation also catch this.
    /// </summary>
    public sealed class FinishCancelled : System.OperationCanceledException
    {
        public FinishCancelled(string message = "Finish update cancelled") : base(message) { }
    }

    /// <summary>
    /// Derives from ArgumentException, so if raised inside a fingerprint delegate, Inspect reports
    /// it as a review reason.
    /// </summary>
    public sealed class FinishScheduleConflict : System.ArgumentException
    {
        public FinishScheduleConflict(string message) : base(message) { }
    }

    /// <summary>
    /// Also an ArgumentException, so it receives the same review handling in Inspect; the inner
    /// overload keeps the underlying cause.
    /// </summary>
    public sealed class FinishAssociationError : System.ArgumentException
    {
        public FinishAssociationError(string message) : base(message) { }
        public FinishAssociationError(string message, System.Exception inner) : base(message, inner) { }
    }

    public sealed class ModelContextError : System.InvalidOperationException
    {
        public ModelContextError(string message) : base(message) { }
    }
}

namespace Veltavex.Shared.Revit
{
    /// <summary>
    /// Describes one schedule column by its header, field and parameter names plus its position.
    /// </summary>
    public sealed class ScheduleHeaderInfo
    {
        public string HeaderText { get; set; } = string.Empty;
        public string FieldName { get; set; } = string.Empty;
        public string ParamName { get; set; } = string.Empty;
        public int Column { get; set; }
        
        /// <summary>
        /// Yields the non-blank names in header, field, parameter order without removing
        /// duplicates, so a column can match on any of them.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> Labels()
        {
            if (!string.IsNullOrWhiteSpace(HeaderText)) yield return HeaderText;
            if (!string.IsNullOrWhiteSpace(FieldName)) yield return FieldName;
            if (!string.IsNullOrWhiteSpace(ParamName)) yield return ParamName;
        }
    }

    /// <summary>
    /// Bindable row for one room finish element. Each property raises PropertyChanged only when its
    /// stored value changes.
    /// </summary>
    public sealed class ChangeFinishesRow : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public object NativeRoom { get; set; }
        public object NativeElement { get; set; }
        public System.Collections.Generic.List<object> Elements { get; set; } = new();
        public System.Collections.Generic.List<long> ElementIds { get; set; } = new();
        /// <summary>
        /// Ordinal comparer, so keys differing only in case are separate entries.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, long> SourceTypes { get; set; } = new(StringComparer.Ordinal);
        public string SourceProfile { get; set; } = "";
        public System.Collections.Generic.Dictionary<string, (long Id, string UniqueId)> OfferedTypes { get; set; } = new(StringComparer.Ordinal);
        public string RoomUniqueId { get; set; } = "";
        public object SourceContext { get; set; }

        private string _roomName = string.Empty;
        public string RoomName
        {
            get => _roomName;
            set { if (_roomName != value) { _roomName = value ?? string.Empty; OnPropertyChanged(nameof(RoomName)); } }
        }

        private string _roomNumber = string.Empty;
        public string RoomNumber
        {
            get => _roomNumber;
            set { if (_roomNumber != value) { _roomNumber = value ?? string.Empty; OnPropertyChanged(nameof(RoomNumber)); } }
        }

        private string _roomDepartment = string.Empty;
        public string RoomDepartment
        {
            get => _roomDepartment;
            set { if (_roomDepartment != value) { _roomDepartment = value ?? string.Empty; OnPropertyChanged(nameof(RoomDepartment)); } }
        }

        private string _level = "No Level";
        public string Level
        {
            get => _level;
            // Blank or null levels are stored as "No Level", so the row always shows some level
            // text.
            set { if (_level != value) { _level = string.IsNullOrWhiteSpace(value) ? "No Level" : value; OnPropertyChanged(nameof(Level)); } }
        }

        private long _roomId;
        public long RoomId
        {
            get => _roomId;
            set { if (_roomId != value) { _roomId = value; OnPropertyChanged(nameof(RoomId)); } }
        }

        private long _elementId;
        public long ElementId
        {
            get => _elementId;
            set { if (_elementId != value) { _elementId = value; OnPropertyChanged(nameof(ElementId)); } }
        }

        private string _elementType = "Wall";
        public string ElementType
        {
            get => _elementType;
            set
            {
                // The value is normalized before comparing, so two inputs that normalize to the
                // same category raise no change.
                var normalized = FinishSelectionRules.NormalizeFinishCategory(value);
                if (_elementType != normalized) { _elementType = normalized; OnPropertyChanged(nameof(ElementType)); }
            }
        }

        private string _currentType = string.Empty;
        public string CurrentType
        {
            get => _currentType;
            // Changing the current type also recomputes Status, as do ScheduleCode and
            // SelectedFinish; the other setters leave Status alone.
            set { var v = value ?? string.Empty; if (_currentType != v) { _currentType = v; OnPropertyChanged(nameof(CurrentType)); RefreshStatus(); } }
        }

        private long _currentTypeId;
        public long CurrentTypeId
        {
            get => _currentTypeId;
            set { if (_currentTypeId != value) { _currentTypeId = value; OnPropertyChanged(nameof(CurrentTypeId)); } }
        }

        private string _scheduleCode = string.Empty;
        public string ScheduleCode
        {
            get => _scheduleCode;
            set { var v = value ?? string.Empty; if (_scheduleCode != v) { _scheduleCode = v; OnPropertyChanged(nameof(ScheduleCode)); RefreshStatus(); } }
        }

        private string _selectedFinish = string.Empty;
        public string SelectedFinish
        {
            get => _selectedFinish;
            set { var v = value ?? string.Empty; if (_selectedFinish != v) { _selectedFinish = v; OnPropertyChanged(nameof(SelectedFinish)); RefreshStatus(); } }
        }

        private long _selectedFinishTypeId;
        public long SelectedFinishTypeId
        {
            get => _selectedFinishTypeId;
            set { if (_selectedFinishTypeId != value) { _selectedFinishTypeId = value; OnPropertyChanged(nameof(SelectedFinishTypeId)); } }
        }

        private string _status = "Unchanged";
        public string Status
        {
            get => _status;
            // Null becomes "Unchanged", the same text the row starts with.
            set { if (_status != value) { _status = value ?? "Unchanged"; OnPropertyChanged(nameof(Status)); } }
        }

        private System.Collections.Generic.List<string> _availableTypes = new();
        public System.Collections.Generic.List<string> AvailableTypes
        {
            get => _availableTypes;
            // Raises a change on every assignment, even of the same list, so bound views re-read
            // the options after a replacement.
            set { _availableTypes = value ?? new(); OnPropertyChanged(nameof(AvailableTypes)); }
        }

        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }

        /// <summary>
        /// Built from room id, element id and normalized category, for example "12:34:Wall". It
        /// raises no change notification of its own.
        /// </summary>
        public string RowKey => $"{RoomId}:{ElementId}:{ElementType}";

        /// <summary>
        /// These aliases go through the main properties, so normalization and status refresh still
        /// apply, and notifications carry the main property names.
        /// </summary>
        public string LevelName { get => Level; set => Level = value; }
        public string ElementCategory { get => ElementType; set => ElementType = value; }
        public string ElementTypeName { get => CurrentType; set => CurrentType = value; }
        public string ScheduleFinishCode { get => ScheduleCode; set => ScheduleCode = value; }

        public void RefreshStatus()
        {
            // Reads the backing fields directly, so the status reflects the values already
            // normalized by the setters.
            Status = FinishSelectionRules.ComputeFinishRowStatus(_currentType, _scheduleCode, _selectedFinish);
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // PropertyChanged is null when nothing has subscribed, so raising is skipped in that
            // case.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace Veltavex.Shared.Revit
{
    public sealed class FinishTypeIdProxy
    {
        public long Value { get; set; }
        /// <summary>
        /// Invariant culture keeps the id text the same on every locale.
        /// </summary>
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class FinishTypeOptionItemConverter : System.ComponentModel.TypeConverter
    {
        public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // Blank text converts to a null item. Any other text becomes an item with id 0 and an
            // empty UniqueId, so it will not equal an item that carries a real id.
            if (value is string text)
            {
                return string.IsNullOrWhiteSpace(text)
                    ? (FinishTypeOptionItem)null
                    : new FinishTypeOptionItem(text, 0);
            }

            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, System.Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                // Returns the item's Name, or null when the value is not a FinishTypeOptionItem.
                return (value as FinishTypeOptionItem)?.Name;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    [System.ComponentModel.TypeConverter(typeof(FinishTypeOptionItemConverter))]
    public sealed class FinishTypeOptionItem
    {
        public string Name { get; set; }
        public FinishTypeIdProxy Id { get; set; }
        public string UniqueId { get; set; } = "";

        public FinishTypeOptionItem(string name, long idValue)
        {
            // A null name is stored as empty, and the id is always wrapped in a new proxy.
            Name = name ?? string.Empty;
            Id = new FinishTypeIdProxy() { Value = idValue };
        }

        public override string ToString() => Name;

        /// <summary>
        /// Equal only when id, UniqueId and Name all match, with ordinal string comparison.
        /// </summary>
        public override bool Equals(object obj) => obj is FinishTypeOptionItem other
            && Id.Value == other.Id.Value
            && string.Equals(UniqueId, other.UniqueId, StringComparison.Ordinal)
            && string.Equals(Name, other.Name, StringComparison.Ordinal);

        /// <summary>
        /// The hash uses only id and name, so items that are equal always share a hash even though
        /// UniqueId is left out.
        /// </summary>
        public override int GetHashCode() => Id.Value.GetHashCode() ^ StringComparer.Ordinal.GetHashCode(Name ?? string.Empty);
    }
}
