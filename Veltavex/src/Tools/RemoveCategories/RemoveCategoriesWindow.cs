/*
 * Drives a Revit window where the user ticks views and view templates on one side and model and
 * annotation categories, with their subcategories, on the other, then hides those categories in
 * those targets. The constructor finds the controls, installs check-box templates, wires the
 * search boxes, and fills the lists from the document inside an initializing scope. Hiding runs in
 * two steps through RemoveCategoriesService: PrepareHide builds a plan of needed changes, the user
 * confirms, then ApplyVisibility carries it out and the plan is pushed onto _history for undo and
 * redo. Check state lives on the item objects in the four backing lists, which search filters only
 * narrow for display, and _updatingChecks suppresses the tree's cascade handler during bulk edits.
 * Category selections can be saved to JSON files and reloaded from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.RemoveCategories
{
    /// <summary>Hides selected categories in selected views and view templates.</summary>
    public sealed class RemoveCategoriesWindow : PyXamlWindow
    {
        private readonly UIDocument _uidoc;
        /// <summary>
        /// The document that every view, category and visibility change comes from; it is set once
        /// in the constructor.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// The template list is built in code rather than found by name; see the constructor.
        /// </summary>
        private readonly System.Windows.Controls.ItemsControl _viewTemplatesList;
        private readonly System.Windows.Controls.ItemsControl _viewsList;
        private readonly System.Windows.Controls.TextBox _searchBox;
        private readonly System.Windows.Controls.TreeView _modelCategoriesTree;
        private readonly System.Windows.Controls.TreeView _annotationCategoriesTree;
        private readonly System.Windows.Controls.Button _undoBtn;
        private readonly System.Windows.Controls.Button _redoBtn;
        private readonly System.Windows.Controls.ProgressBar _progressBar;

        /// <summary>
        /// Undo/redo stack of committed visibility plans. A plan enters it only after
        /// ApplyVisibility returns in hide_categories, and undo and redo move it between sides only
        /// after their own apply succeeds.
        /// </summary>
        private readonly CategorySelectionPlan.VisibilityHistoryStack _history = new CategorySelectionPlan.VisibilityHistoryStack();
        /// <summary>
        /// Set while code changes IsChecked in bulk, so category_check_changed, raised by the bound
        /// check boxes, returns early instead of cascading again. Each setter resets it in a
        /// finally block.
        /// </summary>
        private bool _updatingChecks;

        /// <summary>
        /// Full, sorted backing lists. Search boxes replace only the controls' ItemsSource with
        /// filtered subsets, so selection and check state on items hidden by a filter are kept and
        /// still count when hiding, reporting or saving.
        /// </summary>
        private List<ViewCheckItem> _viewTemplates = new List<ViewCheckItem>();
        private List<ViewCheckItem> _views = new List<ViewCheckItem>();
        /// <summary>
        /// Top-level category items; each carries its subcategories in SubCategories.
        /// </summary>
        private List<CategoryTreeItem> _allModelCategories = new List<CategoryTreeItem>();
        private List<CategoryTreeItem> _allAnnotationCategories = new List<CategoryTreeItem>();

        /// <summary>
        /// Order matters here: controls are found first, templates are installed before any
        /// ItemsSource is set, handlers are attached, and only then are the lists loaded, so the
        /// first fill already uses the templates.
        /// </summary>
        public RemoveCategoriesWindow(UIDocument uidoc, IntPtr? ownerHandle = null)
            : base("Tools/RemoveCategories/ui.xaml", ownerHandle, true)
        {
            // A null document also raises ArgumentNullException named after uidoc, because the
            // document is reached through it.
            _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
            _doc = uidoc.Document ?? throw new ArgumentNullException(nameof(uidoc));

            // A plain ItemsControl is created for templates and placed inside the TemplateList
            // panel, while the view list is looked up directly as an ItemsControl.
            _viewTemplatesList = new System.Windows.Controls.ItemsControl();
            Find<System.Windows.Controls.StackPanel>("TemplateList").Children.Add(_viewTemplatesList);
            _viewsList = Find<System.Windows.Controls.ItemsControl>("ViewList");

            _searchBox = Find<System.Windows.Controls.TextBox>("ModelCategorySearchBox");
            _modelCategoriesTree = Find<System.Windows.Controls.TreeView>("ModelCategoryTree");
            _annotationCategoriesTree = Find<System.Windows.Controls.TreeView>("AnnotationCategoryTree");
            _undoBtn = Find<System.Windows.Controls.Button>("btn_undo");
            _redoBtn = Find<System.Windows.Controls.Button>("btn_redo");
            _progressBar = Find<System.Windows.Controls.ProgressBar>("progress_bar");

            InstallTemplates();

            // Each search box re-filters on every keystroke. The model box goes through
            // RefreshCategoryTrees, which filters the annotation tree with the same text as well.
            _searchBox.TextChanged += (_, _) => RefreshCategoryTrees(_searchBox.Text);
            Find<System.Windows.Controls.TextBox>("AnnotationCategorySearchBox").TextChanged +=
                (_, _) => _annotationCategoriesTree.ItemsSource = FilterCategories(_allAnnotationCategories,
                    Find<System.Windows.Controls.TextBox>("AnnotationCategorySearchBox").Text);
            // Filtering keeps the same ViewCheckItem objects and only swaps ItemsSource, so
            // ticking an item in a filtered list changes its IsSelected in _viewTemplates or
            // _views too.
            Find<System.Windows.Controls.TextBox>("TemplateSearchBox").TextChanged += (_, _) =>
                _viewTemplatesList.ItemsSource = _viewTemplates.Where(x => x.Name.TrContains(
                    Find<System.Windows.Controls.TextBox>("TemplateSearchBox").Text, true)).ToList();
            Find<System.Windows.Controls.TextBox>("ViewSearchBox").TextChanged += (_, _) =>
                _viewsList.ItemsSource = _views.Where(x => x.Name.TrContains(
                    Find<System.Windows.Controls.TextBox>("ViewSearchBox").Text, true)).ToList();

            // Loading runs inside the scope returned by InitializingWindow; while IsInitializing
            // is true, search_changed and category_check_changed return at once, so the first fill
            // of the trees starts no cascades.
            using (InitializingWindow())
            {
                LoadViewsAndTemplates();
                LoadCategories();
                UpdateUndoRedoButtons();
            }
        }

        /// <summary>
        /// Builds the item templates in code. Each list shows one CheckBox per item, with Content
        /// bound to Name and IsChecked bound two-way to IsSelected, so clicks write straight into
        /// the ViewCheckItem.
        /// </summary>
        private void InstallTemplates()
        {
            var checkTemplate = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
            checkTemplate.SetBinding(System.Windows.Controls.CheckBox.ContentProperty,
                new System.Windows.Data.Binding("Name"));
            checkTemplate.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding("IsSelected") { Mode = System.Windows.Data.BindingMode.TwoWay });
            var template = new System.Windows.DataTemplate { VisualTree = checkTemplate };
            _viewTemplatesList.ItemTemplate = template;
            _viewsList.ItemTemplate = template;

            // Tree check boxes bind two-way to IsChecked and route both Checked and Unchecked to
            // category_check_changed, which keeps parents and subcategories in step.
            var treeCheck = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
            treeCheck.SetBinding(System.Windows.Controls.CheckBox.ContentProperty, new System.Windows.Data.Binding("Name"));
            treeCheck.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding("IsChecked") { Mode = System.Windows.Data.BindingMode.TwoWay });
            treeCheck.AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent,
                new System.Windows.RoutedEventHandler(category_check_changed));
            treeCheck.AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent,
                new System.Windows.RoutedEventHandler(category_check_changed));
            // Children come from each item's SubCategories, which gives a tree of categories with
            // their subcategories beneath them.
            var tree = new System.Windows.HierarchicalDataTemplate
            {
                ItemsSource = new System.Windows.Data.Binding("SubCategories"),
                VisualTree = treeCheck,
            };
            // IsExpanded is bound two-way on each TreeViewItem, so the expand/collapse helpers and
            // FilterCategories open or close nodes by setting the item property.
            var containerStyle = new System.Windows.Style(typeof(System.Windows.Controls.TreeViewItem));
            containerStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TreeViewItem.IsExpandedProperty,
                new System.Windows.Data.Binding("IsExpanded") { Mode = System.Windows.Data.BindingMode.TwoWay }));
            // Both trees share one template instance and one style instance.
            _modelCategoriesTree.ItemTemplate = tree; _annotationCategoriesTree.ItemTemplate = tree;
            _modelCategoriesTree.ItemContainerStyle = containerStyle;
            _annotationCategoriesTree.ItemContainerStyle = containerStyle;
        }

        #region Event handlers

        /// <summary>
        /// These public handlers carry the names the layout uses and only forward to the snake_case
        /// implementations further down.
        /// </summary>
        public void ActionButton_Click(object sender, System.Windows.RoutedEventArgs e) => hide_categories(sender, e);
        public void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e) => close_window(sender, e);
        public void preset_clutter_click(object sender, System.Windows.RoutedEventArgs e) =>
            select_clutter_preset(sender, e);
        public void undo_last_operation(object sender, System.Windows.RoutedEventArgs e) =>
            undo_operation(sender, e);
        public void redo_last_operation(object sender, System.Windows.RoutedEventArgs e) =>
            redo_operation(sender, e);

        /// <summary>
        /// Selects exactly one target for the active view: its view template when one is assigned,
        /// otherwise the view itself. Each IsSelected is set to the comparison result, so every
        /// other item in both lists is deselected. For example, a plan view governed by template T
        /// ticks T and leaves the plan itself unticked.
        /// </summary>
        public void select_active_target_click(object sender, System.Windows.RoutedEventArgs e)
        {
            var active = _doc.ActiveView;
            var id = active.ViewTemplateId != ElementId.InvalidElementId ? active.ViewTemplateId : active.Id;
            foreach (var item in _viewTemplates.Concat(_views))
                item.IsSelected = item.Id == id;
        }

        /// <summary>
        /// Builds an HTML report limited to the current choices. Inventory rows from
        /// CollectStudioInventory are kept only when their category_id is one of the checked
        /// category keys and their target_id is one of the selected views or templates.
        /// </summary>
        public void open_html_report_click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var (catRows, viewRows) = RemoveCategoriesService.CollectStudioInventory(_doc);
                // Sets give fast lookups. The category keys are the same CategoryKey strings that
                // the hide and save paths use, and Ids.Text gives the target form compared against
                // target_id.
                var catIds = new HashSet<string>(GetSelectedCategoryIds());
                var targetIds = new HashSet<string>(
                    GetSelectedViewsAndTemplates().Select(v => Ids.Text(v.Id)));
                // A row whose id field is null converts to an empty string and so matches no key.
                // Any failure is shown in an alert instead of being thrown.
                RemoveCategoriesService.RenderCategoryVisibilityHtmlReport(
                    catRows.Where(x => catIds.Contains(Convert.ToString(x["category_id"]) ?? "")),
                    viewRows.Where(x => targetIds.Contains(Convert.ToString(x["target_id"]) ?? "")),
                    null, true, "tr");
            }
            catch (Exception ex) { Alerts.Show(ex.Message, "Category visibility report", true); }
        }

        public void ExpandAllModelCategories_Click(object sender, System.Windows.RoutedEventArgs e) => expand_all_model(sender, e);
        public void CollapseAllModelCategories_Click(object sender, System.Windows.RoutedEventArgs e) => collapse_all_model(sender, e);
        public void SelectAllModelCategories_Click(object sender, System.Windows.RoutedEventArgs e) => select_all_model(sender, e);
        public void SelectNoneModelCategories_Click(object sender, System.Windows.RoutedEventArgs e) => select_none_model(sender, e);
        public void InvertModelCategories_Click(object sender, System.Windows.RoutedEventArgs e) => invert_model(sender, e);
        public void ExpandAllAnnotationCategories_Click(object sender, System.Windows.RoutedEventArgs e) => expand_all_annotation(sender, e);
        public void CollapseAllAnnotationCategories_Click(object sender, System.Windows.RoutedEventArgs e) => collapse_all_annotation(sender, e);
        public void SelectAllAnnotationCategories_Click(object sender, System.Windows.RoutedEventArgs e) => select_all_annotation(sender, e);
        public void SelectNoneAnnotationCategories_Click(object sender, System.Windows.RoutedEventArgs e) => select_none_annotation(sender, e);
        public void InvertAnnotationCategories_Click(object sender, System.Windows.RoutedEventArgs e) => invert_annotation(sender, e);
        public void SelectAllTemplates_Click(object sender, System.Windows.RoutedEventArgs e) => select_all_templates(sender, e);
        public void SelectNoneTemplates_Click(object sender, System.Windows.RoutedEventArgs e) => select_none_templates(sender, e);
        public void SelectAllViews_Click(object sender, System.Windows.RoutedEventArgs e) => select_all_views(sender, e);
        public void SelectNoneViews_Click(object sender, System.Windows.RoutedEventArgs e) => select_none_views(sender, e);

        /// <summary>
        /// Walks the full backing list, so templates hidden by the current search are inverted too.
        /// </summary>
        public void InvertTemplates_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (var item in _viewTemplates) item.IsSelected = !item.IsSelected;
        }

        public void InvertViews_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (var item in _views) item.IsSelected = !item.IsSelected;
        }
        #endregion

        #region Data loading

        /// <summary>
        /// Collects every View element, drops sheets, browsers, schedules and the other listed
        /// non-graphical types, and splits the rest into templates and ordinary views. Each item
        /// starts unselected.
        /// </summary>
        private void LoadViewsAndTemplates()
        {
            var excluded = new HashSet<ViewType>
            {
                ViewType.DrawingSheet, ViewType.ProjectBrowser, ViewType.SystemBrowser,
                ViewType.Internal, ViewType.Undefined, ViewType.Schedule,
                ViewType.ColumnSchedule, ViewType.PanelSchedule, ViewType.Report,
            };
            var templates = new List<ViewCheckItem>();
            var views = new List<ViewCheckItem>();
            foreach (var element in new FilteredElementCollector(_doc).OfClass(typeof(View)))
            {
                if (!(element is View view) || !view.IsValidObject) continue;
                // Reading ViewType can throw for some views; any exception is treated like an
                // excluded type and the view is skipped.
                try { if (excluded.Contains(view.ViewType)) continue; } catch { continue; }
                // Views without a name are left out, so every listed item has text to show and
                // sort.
                if (string.IsNullOrEmpty(view.Name)) continue;
                if (view.IsTemplate) templates.Add(new ViewCheckItem(view, false));
                else views.Add(new ViewCheckItem(view, false));
            }
            // The sort keys are folded with TurkishText.TrFold and compared ordinally, so the
            // order does not depend on the thread culture.
            _viewTemplates = templates.OrderBy(x => TurkishText.TrFold(x.Name), StringComparer.Ordinal).ToList();
            _views = views.OrderBy(x => TurkishText.TrFold(x.Name), StringComparer.Ordinal).ToList();
            // The controls get ObservableCollection copies, while the backing lists stay plain
            // List objects that the filters and selection helpers use.
            if (_viewTemplatesList != null) _viewTemplatesList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<ViewCheckItem>(_viewTemplates);
            if (_viewsList != null) _viewsList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<ViewCheckItem>(_views);
        }

        /// <summary>
        /// Lists only categories whose visibility the active view lets the user control. A category
        /// that throws from that check, or from reading CategoryType, is dropped, and types other
        /// than Model and Annotation are ignored.
        /// </summary>
        private void LoadCategories()
        {
            var model = new List<CategoryTreeItem>();
            var annotation = new List<CategoryTreeItem>();
            if (_doc.Settings?.Categories != null)
            {
                foreach (Category cat in _doc.Settings.Categories)
                {
                    if (cat == null) continue;
                    bool allows;
                    // The test runs against the active view alone, so the set of categories
                    // offered depends on which view was active when the window opened.
                    try { allows = cat.get_AllowsVisibilityControl(_doc.ActiveView); } catch { allows = false; }
                    if (!allows) continue;
                    try
                    {
                        if (cat.CategoryType == CategoryType.Model) model.Add(new CategoryTreeItem(cat, null));
                        else if (cat.CategoryType == CategoryType.Annotation) annotation.Add(new CategoryTreeItem(cat, null));
                    }
                    catch { /* ignore */ }
                }
            }
            _allModelCategories = model.OrderBy(x => TurkishText.TrFold(x.Name), StringComparer.Ordinal).ToList();
            _allAnnotationCategories = annotation.OrderBy(x => TurkishText.TrFold(x.Name), StringComparer.Ordinal).ToList();
            // Called with no argument, this shows the full sorted lists in both trees.
            RefreshCategoryTrees();
        }

        /// <summary>
        /// Blank or whitespace-only text restores both full lists; any other text filters both
        /// trees with the same string.
        /// </summary>
        private void RefreshCategoryTrees(string searchText = "")
        {
            if (string.IsNullOrWhiteSpace(searchText))
            {
                if (_modelCategoriesTree != null) _modelCategoriesTree.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<CategoryTreeItem>(_allModelCategories);
                if (_annotationCategoriesTree != null) _annotationCategoriesTree.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<CategoryTreeItem>(_allAnnotationCategories);
                return;
            }
            var model = FilterCategories(_allModelCategories, searchText);
            var annotation = FilterCategories(_allAnnotationCategories, searchText);
            if (_modelCategoriesTree != null) _modelCategoriesTree.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<CategoryTreeItem>(model);
            if (_annotationCategoriesTree != null) _annotationCategoriesTree.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<CategoryTreeItem>(annotation);
        }

        /// <summary>
        /// Keeps a category when MatchesCategorySearch accepts its name together with its
        /// subcategory names. A second test on the name alone shows whether the hit came only from
        /// a subcategory, and in that case the node is expanded so the matching child is visible.
        /// Expansion is set on the shared item and is never reset here.
        /// </summary>
        private static List<CategoryTreeItem> FilterCategories(IEnumerable<CategoryTreeItem> categories, string searchText)
        {
            var filtered = new List<CategoryTreeItem>();
            foreach (var category in categories)
            {
                var subNames = category.SubCategories.Select(s => s.Name);
                if (!CategorySelectionPlan.MatchesCategorySearch(category.Name, subNames, searchText)) continue;
                if (!CategorySelectionPlan.MatchesCategorySearch(category.Name, null, searchText))
                    category.IsExpanded = true;
                filtered.Add(category);
            }
            return filtered;
        }

        /// <summary>
        /// Skipped while initializing; otherwise it does the same refresh as the TextChanged
        /// handler, using the model search box text or an empty string.
        /// </summary>
        public void search_changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (IsInitializing) return;
            RefreshCategoryTrees(_searchBox?.Text ?? string.Empty);
        }

        /// <summary>
        /// Setting the text raises TextChanged as well, and the explicit refresh that follows
        /// repeats it with empty text, which restores the full lists.
        /// </summary>
        public void clear_search_click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_searchBox != null) _searchBox.Text = string.Empty;
            RefreshCategoryTrees(string.Empty);
        }

        /// <summary>
        /// Ticks each model category whose name MatchesClutterPreset accepts, along with all of its
        /// subcategories. Nothing is unticked, so earlier choices stay, and annotation categories
        /// are not touched.
        /// </summary>
        public void select_clutter_preset(object sender, System.Windows.RoutedEventArgs e)
        {
            _updatingChecks = true;
            try
            {
                foreach (var cat in _allModelCategories)
                {
                    if (!CategorySelectionPlan.MatchesClutterPreset(cat.Name)) continue;
                    cat.IsChecked = true;
                    foreach (var sub in cat.SubCategories) sub.IsChecked = true;
                }
            }
            finally { _updatingChecks = false; }
            // Items.Refresh redraws both trees after the bulk change, which was made while
            // cascades were suppressed.
            RefreshTreeViews();
        }

        /// <summary>
        /// Keeps parent and child checks consistent after a user click. A parent pushes its new
        /// state to all of its subcategories. A subcategory checks its parent when all siblings are
        /// checked, unchecks it when none are, and leaves it alone for a mix. For example, with
        /// three checked subcategories, unchecking one leaves the parent checked, and unchecking
        /// all three unchecks it.
        /// </summary>
        public void category_check_changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (IsInitializing || _updatingChecks) return;
            // Only tree check boxes carry a CategoryTreeItem as DataContext, so any other sender
            // is ignored.
            if (!(sender is System.Windows.Controls.CheckBox checkBox) ||
                !(checkBox.DataContext is CategoryTreeItem item)) return;
            // The writes below can raise Checked/Unchecked on other tree boxes. With the flag set,
            // those nested calls return at once, so only this level is adjusted.
            _updatingChecks = true;
            try
            {
                if (item.SubCategories.Count > 0)
                    foreach (var sub in item.SubCategories) sub.IsChecked = item.IsChecked;
                if (item.Parent != null && item.Parent.SubCategories.All(s => s.IsChecked))
                    item.Parent.IsChecked = true;
                else if (item.Parent != null && item.Parent.SubCategories.All(s => !s.IsChecked))
                    item.Parent.IsChecked = false;
            }
            finally { _updatingChecks = false; }
        }
        #endregion

        #region Selection helpers

        /// <summary>
        /// The selection helpers walk the full backing lists, so they also change items that the
        /// current search hides.
        /// </summary>
        public void select_all_templates(object sender, System.Windows.RoutedEventArgs e)
        { foreach (var item in _viewTemplates) item.IsSelected = true; }
        public void select_none_templates(object sender, System.Windows.RoutedEventArgs e)
        { foreach (var item in _viewTemplates) item.IsSelected = false; }
        public void select_all_views(object sender, System.Windows.RoutedEventArgs e)
        { foreach (var item in _views) item.IsSelected = true; }
        public void select_none_views(object sender, System.Windows.RoutedEventArgs e)
        { foreach (var item in _views) item.IsSelected = false; }
        /// <summary>
        /// Expand and collapse set IsExpanded on the top-level items, and the two-way container
        /// style binding carries that to the tree.
        /// </summary>
        public void expand_all_model(object sender, System.Windows.RoutedEventArgs e)
        { foreach (var cat in _allModelCategories) cat.IsExpanded = true; }
        public void collapse_all_model(object sender, System.Windows.RoutedEventArgs e)
        { foreach (var cat in _allModelCategories) cat.IsExpanded = false; }

        /// <summary>
        /// Bulk changes set _updatingChecks so the cascade handler does not run for each box;
        /// parents and subcategories are set explicitly instead.
        /// </summary>
        public void select_all_model(object sender, System.Windows.RoutedEventArgs e)
        {
            _updatingChecks = true; try
            {
                foreach (var cat in _allModelCategories)
                { cat.IsChecked = true; foreach (var sub in cat.SubCategories) sub.IsChecked = true; }
            }
            finally { _updatingChecks = false; }
        }

        public void select_none_model(object sender, System.Windows.RoutedEventArgs e)
        {
            _updatingChecks = true; try
            {
                foreach (var cat in _allModelCategories)
                { cat.IsChecked = false; foreach (var sub in cat.SubCategories) sub.IsChecked = false; }
            }
            finally { _updatingChecks = false; }
        }

        /// <summary>
        /// Parents and subcategories are flipped independently and no cascade runs, so a parent's
        /// new state is not recomputed from its children.
        /// </summary>
        public void invert_model(object sender, System.Windows.RoutedEventArgs e)
        {
            _updatingChecks = true; try
            {
                foreach (var cat in _allModelCategories)
                { cat.IsChecked = !cat.IsChecked; foreach (var sub in cat.SubCategories) sub.IsChecked = !sub.IsChecked; }
            }
            finally { _updatingChecks = false; }
        }

        public void expand_all_annotation(object sender, System.Windows.RoutedEventArgs e)
        { foreach (var cat in _allAnnotationCategories) cat.IsExpanded = true; }
        public void collapse_all_annotation(object sender, System.Windows.RoutedEventArgs e)
        { foreach (var cat in _allAnnotationCategories) cat.IsExpanded = false; }

        public void select_all_annotation(object sender, System.Windows.RoutedEventArgs e)
        {
            _updatingChecks = true; try
            {
                foreach (var cat in _allAnnotationCategories)
                { cat.IsChecked = true; foreach (var sub in cat.SubCategories) sub.IsChecked = true; }
            }
            finally { _updatingChecks = false; }
        }

        public void select_none_annotation(object sender, System.Windows.RoutedEventArgs e)
        {
            _updatingChecks = true; try
            {
                foreach (var cat in _allAnnotationCategories)
                { cat.IsChecked = false; foreach (var sub in cat.SubCategories) sub.IsChecked = false; }
            }
            finally { _updatingChecks = false; }
        }

        public void invert_annotation(object sender, System.Windows.RoutedEventArgs e)
        {
            _updatingChecks = true; try
            {
                foreach (var cat in _allAnnotationCategories)
                { cat.IsChecked = !cat.IsChecked; foreach (var sub in cat.SubCategories) sub.IsChecked = !sub.IsChecked; }
            }
            finally { _updatingChecks = false; }
        }

        /// <summary>
        /// Redraws both trees. Any exception from Items.Refresh is caught, so a redraw problem does
        /// not stop the action that called it.
        /// </summary>
        private void RefreshTreeViews()
        {
            try
            {
                _modelCategoriesTree?.Items.Refresh();
                _annotationCategoriesTree?.Items.Refresh();
            }
            catch { }
        }
        #endregion

        #region Save/Load selection

        /// <summary>
        /// Turns checked items into save records. A checked category gives an entry with null
        /// parent fields, and each checked subcategory gives one that names its parent's key and
        /// name. A subcategory is saved even when its parent is unchecked.
        /// </summary>
        private List<Dictionary<string, object>> CollectCheckedSelectionGroup(IEnumerable<CategoryTreeItem> categories)
        {
            var items = new List<Dictionary<string, object>>();
            foreach (var cat in categories)
            {
                // Ids of 0 or -1 produce no key. For a parent, the continue also skips all of its
                // subcategories.
                var catId = Ids.SignedValue(cat.Id); if (catId == 0 || catId == -1) continue;
                var catKey = CategorySelectionPlan.CategoryKey(catId);
                if (cat.IsChecked) items.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                { ["id"] = catKey, ["name"] = cat.Name, ["parent_id"] = null, ["parent_name"] = null });
                foreach (var sub in cat.SubCategories)
                {
                    if (!sub.IsChecked) continue;
                    var subId = Ids.SignedValue(sub.Id); if (subId == 0 || subId == -1) continue;
                    items.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["id"] = CategorySelectionPlan.CategoryKey(subId), ["name"] = sub.Name,
                        ["parent_id"] = catKey, ["parent_name"] = cat.Name,
                    });
                }
            }
            return items;
        }

        /// <summary>
        /// Describes every category and subcategory now in the trees, checked or not, keyed by
        /// CategoryKey and split under the same two group names the save file uses.
        /// ResolveSelection matches a loaded file against this to decide what can be restored.
        /// </summary>
        private Dictionary<string, Dictionary<string, CategorySelectionPlan.CategorySelectionRecord>> BuildAvailableSelectionFromTree()
        {
            Dictionary<string, CategorySelectionPlan.CategorySelectionRecord> Collect(IEnumerable<CategoryTreeItem> categories)
            {
                var records = new Dictionary<string, CategorySelectionPlan.CategorySelectionRecord>(StringComparer.Ordinal);
                foreach (var cat in categories)
                {
                    var catId = Ids.SignedValue(cat.Id); if (catId == 0 || catId == -1) continue;
                    var catKey = CategorySelectionPlan.CategoryKey(catId);
                    // Indexer assignment means a later item with the same key replaces an earlier
                    // one instead of throwing.
                    records[catKey] = new CategorySelectionPlan.CategorySelectionRecord
                    { Id = catKey, Name = cat.Name, HasParentProvenance = true, ParentId = null, ParentName = null };
                    foreach (var sub in cat.SubCategories)
                    {
                        var subId = Ids.SignedValue(sub.Id); if (subId == 0 || subId == -1) continue;
                        var subKey = CategorySelectionPlan.CategoryKey(subId);
                        records[subKey] = new CategorySelectionPlan.CategorySelectionRecord
                        { Id = subKey, Name = sub.Name, HasParentProvenance = true, ParentId = catKey, ParentName = cat.Name };
                    }
                }
                return records;
            }
            return new Dictionary<string, Dictionary<string, CategorySelectionPlan.CategorySelectionRecord>>(StringComparer.Ordinal)
            {
                ["model_categories"] = Collect(_allModelCategories),
                ["annotation_categories"] = Collect(_allAnnotationCategories),
            };
        }

        /// <summary>
        /// Saves only checked items from the full lists, whatever the search filters show.
        /// Cancelling the dialog returns before anything is built, and write errors are shown in an
        /// alert rather than thrown.
        /// </summary>
        public void save_selection(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                InitialDirectory = UserConfig.UserDirectory("selections"),
                Filter = "JSON Files (*.json)|*.json",
                DefaultExt = ".json",
                FileName = "category_selection.json",
            };
            if (dialog.ShowDialog(this) != true) return;
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["model_categories"] = CollectCheckedSelectionGroup(_allModelCategories),
                ["annotation_categories"] = CollectCheckedSelectionGroup(_allAnnotationCategories),
            };
            try
            {
                Json.SaveFile(dialog.FileName, payload);
                Alerts.Info("Selection saved successfully!", "Success");
            }
            catch (Exception ex) { Alerts.Error("Error saving selection: " + ex.Message, "Error"); }
        }

        /// <summary>
        /// Restores a saved selection. The file is size-checked, parsed and resolved before any
        /// check box changes, so a file that fails those steps leaves the current choices as they
        /// were. After that, all categories are cleared and only resolved keys are ticked; entries
        /// that ResolveSelection could not match are listed in the final message.
        /// </summary>
        public void load_selection(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                InitialDirectory = UserConfig.UserDirectory("selections"),
                Filter = "JSON Files (*.json)|*.json",
                DefaultExt = ".json",
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                var info = new FileInfo(dialog.FileName);
                // 2L * 1024 * 1024 is 2,097,152 bytes. A larger file is rejected before it is
                // read, and the long literal keeps the product in 64-bit arithmetic.
                if (info.Length > 2L * 1024 * 1024)
                    throw new ArgumentException("Category selection exceeds the 2 MB limit.");
                var document = CategorySelectionPlan.ParseSelectionBytes(File.ReadAllBytes(dialog.FileName));
                var result = CategorySelectionPlan.ResolveSelection(document, BuildAvailableSelectionFromTree());
                _updatingChecks = true;
                try
                {
                    // The select_none calls set and then clear _updatingChecks in their own
                    // finally blocks, so the flag is set again after them and stays set while the
                    // loops below run.
                    select_none_model(this, new System.Windows.RoutedEventArgs());
                    select_none_annotation(this, new System.Windows.RoutedEventArgs());
                    _updatingChecks = true;
                    // The selected keys are tested in the same CategoryKey form used when saving
                    // and when building the available map.
                    var modelSelected = result.Selected["model_categories"];
                    var annotationSelected = result.Selected["annotation_categories"];
                    // Items are only ticked here, never unticked, because everything was cleared
                    // above. No cascade runs, so a parent is ticked only if its own key was
                    // selected.
                    foreach (var cat in _allModelCategories)
                    {
                        var catId = Ids.SignedValue(cat.Id);
                        if (catId != 0 && catId != -1 && modelSelected.Contains(CategorySelectionPlan.CategoryKey(catId)))
                            cat.IsChecked = true;
                        foreach (var sub in cat.SubCategories)
                        {
                            var subId = Ids.SignedValue(sub.Id);
                            if (subId != 0 && subId != -1 && modelSelected.Contains(CategorySelectionPlan.CategoryKey(subId)))
                                sub.IsChecked = true;
                        }
                    }
                    foreach (var cat in _allAnnotationCategories)
                    {
                        var catId = Ids.SignedValue(cat.Id);
                        if (catId != 0 && catId != -1 && annotationSelected.Contains(CategorySelectionPlan.CategoryKey(catId)))
                            cat.IsChecked = true;
                        foreach (var sub in cat.SubCategories)
                        {
                            var subId = Ids.SignedValue(sub.Id);
                            if (subId != 0 && subId != -1 && annotationSelected.Contains(CategorySelectionPlan.CategoryKey(subId)))
                                sub.IsChecked = true;
                        }
                    }
                }
                finally { _updatingChecks = false; }
                RefreshTreeViews();
                // Matched comes from ResolveSelection. Up to ten skipped entries are listed, each
                // with its name, id and reason.
                var message = $"Selection loaded: {result.Matched} categories matched.";
                if (result.Skipped.Count > 0)
                {
                    var shownItems = result.Skipped.Take(10).Select(item => $"{item.Name} ({item.Id}): {item.Reason}").ToList();
                    // For example, 13 skipped entries show the first 10 followed by "... and 3
                    // more."
                    if (result.Skipped.Count > 10) shownItems.Add($"... and {result.Skipped.Count - 10} more.");
                    message += $"\n\nSkipped {result.Skipped.Count} categories:\n" + string.Join("\n", shownItems);
                }
                Alerts.Info(message, "Success");
            }
            catch (Exception ex) { Alerts.Error("Error loading selection: " + ex.Message, "Error"); }
        }
        #endregion

        #region Hide/Undo/Redo

        /// <summary>
        /// Each button is enabled only when its side of the stack has a plan to move, and its label
        /// shows the count, such as "Undo (2)" after two committed hides.
        /// </summary>
        private void UpdateUndoRedoButtons()
        {
            if (_undoBtn != null)
            {
                _undoBtn.IsEnabled = _history.CanUndo;
                _undoBtn.Content = _history.CanUndo ? $"Undo ({_history.UndoCount})" : "Undo";
            }
            if (_redoBtn != null)
            {
                _redoBtn.IsEnabled = _history.CanRedo;
                _redoBtn.Content = _history.CanRedo ? $"Redo ({_history.RedoCount})" : "Redo";
            }
        }

        /// <summary>
        /// Converts progress to a percentage for the inline bar: 3 of 12 gives 25.0, and a total of
        /// 0 gives 0 instead of dividing by zero. DoEvents is called so pending UI work can run
        /// between steps.
        /// </summary>
        private void UpdateProgress(int current, int total)
        {
            if (_progressBar == null) return;
            _progressBar.Visibility = System.Windows.Visibility.Visible;
            _progressBar.Value = total > 0 ? current * 100.0 / total : 0.0;
            ProgressDialog.DoEvents();
        }

        /// <summary>
        /// Called from finally blocks, so the bar is collapsed and reset after success, cancel or
        /// error.
        /// </summary>
        private void HideProgress()
        {
            if (_progressBar == null) return;
            _progressBar.Visibility = System.Windows.Visibility.Collapsed;
            _progressBar.Value = 0;
        }

        /// <summary>
        /// Reverts the newest committed plan. The plan is only peeked at first, and CommitUndo runs
        /// after ApplyVisibility returns, so a cancel or an error leaves the plan on the undo side
        /// for another try. Undo passes true where redo and hide pass false.
        /// </summary>
        public void undo_operation(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_history.CanUndo) return;
            try
            {
                var plan = _history.PeekUndo();
                // Progress goes to both the modal dialog and the inline bar. The cancel callback
                // reads the dialog's Cancelled flag, and a VisibilityCancelled exception is
                // reported as a warning rather than an error.
                using (var progress = new ProgressDialog("Restoring Category Visibility", true, 5,
                           new System.Windows.Interop.WindowInteropHelper(this).Handle))
                {
                    var restored = RemoveCategoriesService.ApplyVisibility(_doc, plan, true,
                        (cur, tot) =>
                        {
                            UpdateProgress(cur, tot);
                            progress.UpdateProgress(cur, tot);
                        },
                        () => progress.Cancelled);
                    _history.CommitUndo();
                    UpdateUndoRedoButtons();
                    Alerts.Info($"Undo completed!\nRestored {restored} category visibility settings across {plan.TargetCount} views/templates.",
                        "Undo Complete");
                }
            }
            catch (VisibilityCancelled ex) { Alerts.Warn(ex.Message, "Cancelled"); }
            catch (Exception ex) { Alerts.Error("Error during undo: " + ex.Message, "Error"); }
            finally { HideProgress(); }
        }

        /// <summary>
        /// Re-applies the plan that was last undone, using the same peek-then-commit order as undo,
        /// so a failed redo stays redoable.
        /// </summary>
        public void redo_operation(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_history.CanRedo) return;
            try
            {
                var plan = _history.PeekRedo();
                using (var progress = new ProgressDialog("Applying Category Visibility", true, 5,
                           new System.Windows.Interop.WindowInteropHelper(this).Handle))
                {
                    var hidden = RemoveCategoriesService.ApplyVisibility(_doc, plan, false,
                        (cur, tot) =>
                        {
                            UpdateProgress(cur, tot);
                            progress.UpdateProgress(cur, tot);
                        },
                        () => progress.Cancelled);
                    _history.CommitRedo();
                    UpdateUndoRedoButtons();
                    Alerts.Info($"Redo completed!\nHid {hidden} category visibility settings across {plan.TargetCount} views/templates.",
                        "Redo Complete");
                }
            }
            catch (VisibilityCancelled ex) { Alerts.Warn(ex.Message, "Cancelled"); }
            catch (Exception ex) { Alerts.Error("Error during redo: " + ex.Message, "Error"); }
            finally { HideProgress(); }
        }

        /// <summary>
        /// Templates come first, then views, both drawn from the full lists, so items hidden by a
        /// search still count.
        /// </summary>
        private List<View> GetSelectedViewsAndTemplates()
        {
            var selected = new List<View>();
            foreach (var item in _viewTemplates)
                if (item.IsSelected) selected.Add(item.View);
            foreach (var item in _views)
                if (item.IsSelected) selected.Add(item.View);
            return selected;
        }

        /// <summary>
        /// Builds CategoryKey strings for every checked category and checked subcategory in both
        /// groups, skipping ids of 0 or -1. Parent and child are read independently, so a checked
        /// subcategory is included even under an unchecked parent.
        /// </summary>
        private List<string> GetSelectedCategoryIds()
        {
            var ids = new List<string>();
            foreach (var group in new[] { _allModelCategories, _allAnnotationCategories })
                foreach (var cat in group)
                {
                    var catId = Ids.SignedValue(cat.Id);
                    if (cat.IsChecked && catId != 0 && catId != -1) ids.Add(CategorySelectionPlan.CategoryKey(catId));
                    foreach (var sub in cat.SubCategories)
                    {
                        var subId = Ids.SignedValue(sub.Id);
                        if (sub.IsChecked && subId != 0 && subId != -1) ids.Add(CategorySelectionPlan.CategoryKey(subId));
                    }
                }
            return ids;
        }

        /// <summary>
        /// Runs the hide in two passes. PrepareHide compares the selection with each target and
        /// returns a plan of needed changes, with counts of settings already hidden and of
        /// unsupported ones. If the plan is empty the user is told and nothing is written.
        /// Otherwise the user confirms, ApplyVisibility carries out exactly that plan, and only
        /// then is the plan recorded for undo.
        /// </summary>
        public void hide_categories(object sender, System.Windows.RoutedEventArgs e)
        {
            var selectedTargets = GetSelectedViewsAndTemplates();
            var selectedIds = GetSelectedCategoryIds();
            // Both lists are built first, but targets are checked before categories, so with
            // nothing selected at all only the view warning appears.
            if (selectedTargets.Count == 0)
            {
                Alerts.Warn("Please select at least one view or view template.", "No Views Selected");
                return;
            }
            if (selectedIds.Count == 0)
            {
                Alerts.Warn("Please select at least one category or subcategory to hide.", "No Categories Selected");
                return;
            }
            try
            {
                // The same window handle is passed to both progress dialogs.
                var parent = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                CategorySelectionPlan.VisibilityOperationPlan prepared;
                using (var progress = new ProgressDialog("Checking Category Visibility", true, 5, parent))
                    prepared = RemoveCategoriesService.PrepareHide(_doc, selectedTargets, selectedIds,
                        (cur, tot) =>
                        {
                            UpdateProgress(cur, tot);
                            progress.UpdateProgress(cur, tot);
                        },
                        () => progress.Cancelled, true);
                // Zero changes means every selected setting was already hidden or could not be
                // changed; nothing is written or recorded.
                if (prepared.Changes.Count == 0)
                {
                    Alerts.Info($"No category visibility changes were needed.\n" +
                        $"Already hidden: {prepared.Unchanged}\n" +
                        $"Unsupported or controlled by template: {prepared.Unsupported}", "No Changes");
                    return;
                }
                // Declining returns after preparation only, so the document and the history are
                // untouched.
                if (!Alerts.Confirm($"Hide {prepared.Changes.Count} category settings across {prepared.TargetCount} views/templates?\n" +
                        $"Already hidden: {prepared.Unchanged}\n" +
                        $"Unsupported or controlled by template: {prepared.Unsupported}",
                        "Confirm Category Visibility", true))
                    return;

                int hidden;
                using (var progress = new ProgressDialog("Hiding Categories", true, 5, parent))
                    hidden = RemoveCategoriesService.ApplyVisibility(_doc, prepared, false,
                        (cur, tot) =>
                        {
                            UpdateProgress(cur, tot);
                            progress.UpdateProgress(cur, tot);
                        },
                        () => progress.Cancelled);
                // Recorded only after ApplyVisibility returns; a cancel or an error skips this
                // line, so a plan that did not finish applying is never recorded.
                _history.RecordCommitted(prepared);
                UpdateUndoRedoButtons();
                Alerts.Info($"Operation completed!\n" +
                    $"Processed {prepared.TargetCount} views/templates.\n" +
                    $"Hidden {hidden} category settings across all views.\n" +
                    $"Already hidden: {prepared.Unchanged}\n" +
                    $"Unsupported or controlled by template: {prepared.Unsupported}\n\n" +
                    $"You can undo this operation using the Undo button.", "Success");
            }
            catch (VisibilityCancelled ex) { Alerts.Warn(ex.Message, "Cancelled"); }
            catch (Exception ex) { Alerts.Error("Error hiding categories: " + ex.Message, "Error"); }
            finally { HideProgress(); }
        }

        public void close_window(object sender, System.Windows.RoutedEventArgs e) => Close();
        #endregion
    }
}
