using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.RemoveCategories
{
    /// <summary>
    /// Category tree item for the category tree
    /// </summary>
    public sealed class CategoryTreeItem : INotifyPropertyChanged
    {
        private string _name;
        private bool _isChecked;
        private bool _isExpanded;

        /// <summary>
        /// The Revit Category this item represents
        /// </summary>
        public Category Category { get; }

        /// <summary>
        /// Category element ID
        /// </summary>
        public ElementId Id { get; }

        /// <summary>
        /// Parent category (null for root categories)
        /// </summary>
        public CategoryTreeItem? Parent { get; }

        /// <summary>
        /// Sub-categories of this category
        /// </summary>
        public ObservableCollection<CategoryTreeItem> SubCategories { get; } = new ObservableCollection<CategoryTreeItem>();

        /// <summary>
        /// Display name of the category (resolved with TurkishText.ToUnicode)
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
                }
            }
        }

        /// <summary>
        /// Whether this item is checked
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }
        }

        /// <summary>
        /// Whether this item is expanded in the tree
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
                }
            }
        }

        /// <summary>
        /// Property changed event for INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        public CategoryTreeItem(Category category, CategoryTreeItem? parent = null)
        {
            // A null category throws at once, so Category is never null.
            Category = category ?? throw new ArgumentNullException(nameof(category));
            _name = TurkishText.ToUnicode(category.Name, true);
            Id = category.Id;
            Parent = parent;
            // Every item starts unchecked and collapsed, including each sub-category built below.
            _isChecked = false;
            _isExpanded = false;

            // Add sub-categories in alphabetical order; TurkishText.TrFold
            // makes the ordering Turkish-aware.
            try
            {
                // Only one level is read from Revit here, but each child runs this same
                // constructor, so the whole sub-category tree is built recursively.
                if (category.SubCategories != null && !category.SubCategories.IsEmpty)
                {
                    var rawSubs = new System.Collections.Generic.List<CategoryTreeItem>();
                    foreach (Category subCategory in category.SubCategories)
                    {
                        // Null entries in the Revit set are skipped and get no tree item.
                        if (subCategory is null) continue;
                        // Children are first gathered in a list and added only after sorting, so
                        // SubCategories fills in sorted order.
                        rawSubs.Add(new CategoryTreeItem(subCategory, this));
                    }
                    // Ordinal comparison of the folded keys makes the order independent of the
                    // current culture; the sort uses Name as it was at construction.
                    foreach (var item in rawSubs.OrderBy(x => TurkishText.TrFold(x.Name), StringComparer.Ordinal))
                        SubCategories.Add(item);
                }
            }
            catch
            {
                // Ignore errors when accessing sub-categories
            }
        }
    }
}
