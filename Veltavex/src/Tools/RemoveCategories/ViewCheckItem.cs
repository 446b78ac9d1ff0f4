using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.RemoveCategories
{
    /// <summary>
    /// View check item for the view list
    /// </summary>
    public sealed class ViewCheckItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>
        /// The Revit View this item represents
        /// </summary>
        public View View { get; }

        /// <summary>
        /// Display name of the view (resolved with TurkishText.ToUnicode)
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// View element ID
        /// </summary>
        public ElementId Id { get; }

        /// <summary>
        /// View unique ID for reference
        /// </summary>
        public string UniqueId { get; }

        /// <summary>
        /// Whether this view is selected in the list
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // PropertyChanged is raised only on a real change, so setting the same value again
                // does not refresh bindings.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        /// <summary>
        /// Property changed event for INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        public ViewCheckItem(View view, bool isSelected = false)
        {
            // A null view throws at once, so View is never null in a constructed item.
            View = view ?? throw new ArgumentNullException(nameof(view));
            // The display name is converted once here; it does not follow later renames of the
            // view.
            Name = TurkishText.ToUnicode(view.Name, true);
            Id = view.Id;
            UniqueId = view.UniqueId;
            // The initial state is written to the field so that construction raises no
            // PropertyChanged event.
            _isSelected = isSelected;
        }
    }
}
