/*
 * Holds the view-model types behind the annotation tool's WPF lists: checkbox items for wall types
 * and views, plain rows for the issue log, and checkbox rows for created dimensions offered for
 * removal. Each checkbox type raises PropertyChanged only when its flag actually changes value.
 * Its constructor writes the backing field directly, so building an item raises no event. The
 * removal rows compute their display label and reason text from plain settable properties on every
 * read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;

namespace Veltavex.Tools.Annotation
{
    // -------------------------------------------------------------------------
    // Selection items
    // -------------------------------------------------------------------------

    /// <summary>WPF checkbox item for a wall type.</summary>
    public sealed class WallTypeItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string Name { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Assigning the current value again returns early and raises no notification.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Wall types start selected unless the caller passes false.
        /// </summary>
        public WallTypeItem(string name, bool isSelected = true)
        {
            // A null name becomes an empty string, so bound text is never null.
            Name = name ?? string.Empty;
            _isSelected = isSelected;
        }
    }

    /// <summary>WPF checkbox item for a view (shown as "Name (1:Scale)").</summary>
    public sealed class ViewItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public View View { get; }

        public string Name { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Views start unselected, and a null view throws instead of producing an item.
        /// </summary>
        public ViewItem(View view, bool isSelected = false)
        {
            View = view ?? throw new ArgumentNullException(nameof(view));
            var name = view.Name ?? "View";
            // A null view name falls back to "View". With invariant formatting, a view named
            // "Level 1" with an extracted scale of 100 shows as "Level 1 (1:100)".
            Name = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0} (1:{1})",
                name,
                DimensionReferences.ExtractViewScale(view));
            _isSelected = isSelected;
        }
    }

    // -------------------------------------------------------------------------
    // Result rows
    // -------------------------------------------------------------------------

    /// <summary>A row in the issue log.</summary>
    public sealed class DimensionIssueRow
    {
        public string ViewName { get; set; } = "";
        public string Category { get; set; } = "";
        public string ElementIdText { get; set; } = "";
        public string Reason { get; set; } = "";
    }

    /// <summary>
    /// WPF checkbox row for a created dimension that may be removed.
    /// </summary>
    public sealed class OwnedDimensionRowItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        /// <summary>
        /// Starts as an empty dictionary, so a freshly created row can be read without a null
        /// check.
        /// </summary>
        public Dictionary<string, object> ReviewedRow { get; set; } = new Dictionary<string, object>();

        public long DimensionId { get; set; }

        /// <summary>
        /// Kept separately from DimensionId, and nothing in this class keeps the two in step.
        /// </summary>
        public string DimensionIdText { get; set; } = "";

        public string ViewName { get; set; } = "";

        public string StyleName { get; set; } = "";

        public string RowKind { get; set; } = "";

        public int SegmentCount { get; set; }

        public string Status { get; set; } = "";

        /// <summary>
        /// For ViewName "Level 1", RowKind "Wall", DimensionIdText "123" and SegmentCount 4, this
        /// gives "Level 1 · Wall · #123 (4 segments)". A count of 1 still reads "1 segments".
        /// </summary>
        public string Label =>
            ViewName + " · " + RowKind + " · #" + DimensionIdText + " (" + SegmentCount + " segments)";

        /// <summary>
        /// Recomputed from Removable on every read. Only IsChecked raises change notifications, so
        /// Label, Reason and Removable announce nothing when they change.
        /// </summary>
        public string Reason =>
            Removable
                ? "Native annotation state matches its recorded creation state."
                : "Edited, copied or uncertain row: protected from removal.";

        public bool Removable { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
