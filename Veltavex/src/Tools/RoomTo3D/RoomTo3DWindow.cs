/*
 * Builds 3D solids from Revit rooms, either as DirectShape elements or as one family per room made
 * from an RFT template, loaded and then placed as an instance. Options come from named XAML
 * controls and from public properties that a WebView host sets. GetSelectedRooms picks the room
 * scope, and CalculateExtrusionParams turns the UI offsets and the room's height data into a
 * bottom and a height in internal feet. CreateShapes_Click runs CreateShapesInternal inside
 * Transactions.AtomicOperation, so an exception, including a cancellation from window closing or
 * StudioCancellation, escapes the whole run. In family mode every request is built and inspected
 * first, then families are created and loaded, then every instance is placed in one transaction,
 * and ownership is recorded last. CurveLoops made during a run are collected in _ownedProfiles and
 * disposed only after every transaction has ended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Units = Veltavex.Shared.Revit.Units;

namespace Veltavex.Tools.RoomTo3D
{
    /// <summary>
    /// Window that creates 3D room shapes from the rooms of <see cref="Doc"/>.
    /// </summary>
    public sealed class RoomTo3DWindow : PyXamlWindow
    {
        /// <summary>
        /// Kept so OpenHtmlReport_Click can pass the launch context to the studio actions that the
        /// report calls back into.
        /// </summary>
        private readonly ToolLaunchContext _ctx;
        /// <summary>
        /// Set by CreateShapes_Click for the whole run and cleared in its finally. It blocks a
        /// second click from starting a nested run, and it makes on_closing turn a close request
        /// into a cancel request.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Every CurveLoop list made during a run is added here: boundary loops, translated loops
        /// and tracked request profiles. CreateShapes_Click disposes them all in its finally, after
        /// the transactions that use them have ended, and then clears the list.
        /// </summary>
        private readonly List<CurveLoop> _ownedProfiles = new List<CurveLoop>();
        /// <summary>
        /// Set by on_closing from a dispatcher event and read by CheckCancelled in the running
        /// loop. CreateShapes_Click clears it at the start of each run.
        /// </summary>
        private volatile bool _cancelRequested;
        /// <summary>
        /// Characters replaced with '_' when a family name is used as the temporary .rfa file name;
        /// every other character is kept as it is.
        /// </summary>
        private static readonly char[] InvalidFilenameChars = new char[]
        { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

        /// <summary>
        /// Required by the constructor. Every collector, transaction and element lookup in the
        /// window runs against this document, and CheckCancelled fails the run if it stops being
        /// valid or is no longer the active UI document.
        /// </summary>
        public Document Doc { get; }

        /// <summary>
        /// May be null. Manual selection, preselection, preview highlighting and view changes check
        /// it before use.
        /// </summary>
        public UIDocument UiDoc { get; }

        public UIApplication UiApp { get; }

        /// <summary>Last external command outcome, observable by the WebView host.</summary>
        public bool FromWebViewStudio { get; set; }
        /// <summary>
        /// Reset to false at the start of each run and set true only when CreateShapesInternal
        /// returns a non-null result without throwing.
        /// </summary>
        public bool LastOperationSucceeded { get; private set; }
        /// <summary>
        /// Set true only when a RoomShapeCancelled exception escapes the atomic operation; other
        /// failures leave it false.
        /// </summary>
        public bool LastOperationCancelled { get; private set; }

        /// <summary>
        /// Polled by CheckCancelled and every 25 rooms in BuildRoom3DRecords; returning true ends
        /// the run with RoomShapeCancelled.
        /// </summary>
        public Func<bool> StudioCancellation { get; set; }

        /// <summary>
        /// Called with (value, 100, message). DirectShape mode reports up to 90, and family mode
        /// reports up to 70 while preparing and from 70 up to 100 while placing.
        /// </summary>
        public Action<int, int, string> StudioProgress { get; set; }
        /// <summary>
        /// Copied once per run into overwriteConfirmedAll. When true, occupied names and "existing"
        /// or "review" plans are replaced instead of being skipped or stopping the run.
        /// </summary>
        public bool OverwriteExistingConfirmed { get; set; }

        /// <summary>Explicit table row identities; null is used by complete legacy actions and native fallback.</summary>
        public List<string> WebViewSelectedRoomIds { get; set; }

        /// <summary>True only after a native selector has committed its selected/empty row set.</summary>
        public bool WebViewExplicitRowSelectionTouched { get; set; }

        // Committed multi-level checklist mode
        public bool WebViewUseByLevelChecklist { get; set; }
        /// <summary>
        /// Compared case-insensitively with trimmed, converted level names; blank entries and
        /// "__NONE__" are ignored.
        /// </summary>
        public List<string> WebViewSelectedLevelNames { get; set; }

        /// <summary>
        /// After a successful run, the returned review view is requested as the active view when
        /// this is true.
        /// </summary>
        public bool OpenReviewView { get; set; } = true;

        /// <summary>
        /// Controls whether the "3d_RoomShapes" view is created or updated once at least one shape
        /// exists. In family mode, if the view cannot be produced, the run throws.
        /// </summary>
        public bool AutoCreate3DView { get; set; } = true;

        /// <summary>
        /// When true, department colour overrides are applied to the review view for every placed
        /// element.
        /// </summary>
        public bool ApplyViewColors { get; set; } = true;
        /// <summary>
        /// When true, the vertical extent comes from the room's boundary solid if that solid is
        /// taller than 0.05 ft. In DirectShape mode the boundary solid itself becomes the geometry.
        /// </summary>
        public bool UseBoundarySolidHeight { get; set; }

        /// <summary>
        /// The six CopyParam flags choose which room values become family parameters, are written
        /// to placed instances, or are joined into the DirectShape Comments text. They are also
        /// recorded in the request options string, for example "True,True,True,False,False,False".
        /// </summary>
        public bool CopyParamName { get; set; } = true;

        public bool CopyParamNumber { get; set; } = true;

        public bool CopyParamDepartment { get; set; } = true;

        public bool CopyParamLevel { get; set; }

        public bool CopyParamArea { get; set; }

        public bool CopyParamVolume { get; set; }

        /// <summary>
        /// The value "direct_shape", matched case-insensitively, selects DirectShape creation; any
        /// other value, including the default "family", uses the RFT family path.
        /// </summary>
        public string CreationMode { get; set; } = "family";
        #region Window-local controls
        /// <summary>
        /// Each control below is assigned by BindNamedControls from its XAML name and stays null if
        /// the markup lacks it, which is why every use goes through a null check or a
        /// null-conditional access.
        /// </summary>
        public RadioButton rb_select_all { get; private set; }
        public RadioButton rb_select_manual { get; private set; }
        public TextBlock SelectManualCaption { get; private set; }
        public RadioButton rb_select_active_view { get; private set; }
        public RadioButton rb_select_level { get; private set; }
        public ComboBox combo_levels { get; private set; }
        public RadioButton rb_select_preselected { get; private set; }
        public Label FamilyPrefixLabel { get; private set; }
        public TextBox tb_family_prefix { get; private set; }
        public RadioButton rb_height_fixed { get; private set; }
        public TextBox tb_fixed_height { get; private set; }
        public RadioButton rb_height_unbounded { get; private set; }
        public Label BottomOffsetLabel { get; private set; }
        public TextBox tb_bottom_offset { get; private set; }
        public Label TopOffsetLabel { get; private set; }
        public TextBox tb_top_offset { get; private set; }
        public CheckBox cb_create_void { get; private set; }
        public RadioButton rb_element_generic { get; private set; }
        public RadioButton rb_element_mass { get; private set; }
        public GroupBox FamilyTemplateGroup { get; private set; }
        public TextBox tb_rft_path { get; private set; }
        public Button btn_browse_rft { get; private set; }
        public ProgressBar progress_bar { get; private set; }
        public TextBlock progress_text { get; private set; }
        public Button btn_create_shapes { get; private set; }
        public Button btn_preview_selection { get; private set; }
        public Button btn_open_html_report { get; private set; }
        public Button btn_select_shapes { get; private set; }
        public Button btn_open_3d_view { get; private set; }
        public ScrollViewer statusScrollViewer { get; private set; }
        public TextBlock tb_status { get; private set; }
        public TextBlock tb_log_info { get; private set; }
        #endregion

        /// <summary>
        /// The base call loads the XAML and takes Revit's main window as owner. Setup then runs in
        /// a fixed order: controls must be bound before the height, levels and template path can be
        /// written into them.
        /// </summary>
        public RoomTo3DWindow(ToolLaunchContext ctx)
            : base("Tools/RoomTo3D/ui.xaml", TryGetOwnerHandle(ctx.UiApp), true)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            Doc = ctx.Doc ?? throw new InvalidOperationException("No active Revit document found.");
            UiDoc = ctx.UiDoc;
            UiApp = ctx.UiApp;
            using (InitializingWindow())
            { BindNamedControls(); Closing += on_closing;
            // The default height text is derived by DefaultHeightText from the document and
            // 2700.0.
            if (tb_fixed_height != null)
                tb_fixed_height.Text = RoomTo3DService.DefaultHeightText(Doc, 2700.0);

            PopulateLevels();
            SetDefaultRftPath();
            BindElementTypeEvents();
            BindButtons();

            // Replaces, rather than appends to, the messages that PopulateLevels and
            // SetDefaultRftPath have just added, so the window opens with a single ready line.
            UpdateStatus("Ready. Select options and click 'Create Room Shapes'.", false, false);
            if (tb_log_info != null) tb_log_info.Text = "Log: Ready"; }
        }

        /// <summary>
        /// Returns Revit's main window handle for use as the owner. It returns null when uiApp is
        /// null, when the handle is zero, or when reading it throws.
        /// </summary>
        private static IntPtr? TryGetOwnerHandle(UIApplication uiApp)
        {
            try
            {
                if (uiApp != null && uiApp.MainWindowHandle != IntPtr.Zero)
                    return uiApp.MainWindowHandle;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Looks up every control by its XAML name; a missing name leaves the matching property
        /// null.
        /// </summary>
        private void BindNamedControls()
        {
            rb_select_all = Find<RadioButton>("rb_select_all");
            rb_select_manual = Find<RadioButton>("rb_select_manual");
            SelectManualCaption = Find<TextBlock>("SelectManualCaption");
            rb_select_active_view = Find<RadioButton>("rb_select_active_view");
            rb_select_level = Find<RadioButton>("rb_select_level");
            combo_levels = Find<ComboBox>("combo_levels");
            rb_select_preselected = Find<RadioButton>("rb_select_preselected");
            FamilyPrefixLabel = Find<Label>("FamilyPrefixLabel");
            tb_family_prefix = Find<TextBox>("tb_family_prefix");
            rb_height_fixed = Find<RadioButton>("rb_height_fixed");
            tb_fixed_height = Find<TextBox>("tb_fixed_height");
            rb_height_unbounded = Find<RadioButton>("rb_height_unbounded");
            BottomOffsetLabel = Find<Label>("BottomOffsetLabel");
            tb_bottom_offset = Find<TextBox>("tb_bottom_offset");
            TopOffsetLabel = Find<Label>("TopOffsetLabel");
            tb_top_offset = Find<TextBox>("tb_top_offset");
            cb_create_void = Find<CheckBox>("cb_create_void");
            rb_element_generic = Find<RadioButton>("rb_element_generic");
            rb_element_mass = Find<RadioButton>("rb_element_mass");
            FamilyTemplateGroup = Find<GroupBox>("FamilyTemplateGroup");
            tb_rft_path = Find<TextBox>("tb_rft_path");
            btn_browse_rft = Find<Button>("btn_browse_rft");
            progress_bar = Find<ProgressBar>("progress_bar");
            progress_text = Find<TextBlock>("progress_text");
            btn_create_shapes = Find<Button>("btn_create_shapes");
            btn_preview_selection = Find<Button>("btn_preview_selection");
            btn_open_html_report = Find<Button>("btn_open_html_report");
            btn_select_shapes = Find<Button>("btn_select_shapes");
            btn_open_3d_view = Find<Button>("btn_open_3d_view");
            statusScrollViewer = Find<ScrollViewer>("statusScrollViewer");
            tb_status = Find<TextBlock>("tb_status");
            tb_log_info = Find<TextBlock>("tb_log_info");
        }

        /// <summary>
        /// Only enables the preview button; it attaches no handlers.
        /// </summary>
        private void BindButtons()
        { if (btn_preview_selection != null) btn_preview_selection.IsEnabled = true; }

        /// <summary>
        /// Both element-type radio buttons call SetDefaultRftPath, so the template path follows the
        /// chosen category whenever either becomes checked.
        /// </summary>
        private void BindElementTypeEvents()
        {
            if (rb_element_generic != null)
                rb_element_generic.Checked += on_element_type_changed;
            if (rb_element_mass != null)
                rb_element_mass.Checked += on_element_type_changed;
        }

        private void on_element_type_changed(object sender, RoutedEventArgs e)
        {
            SetDefaultRftPath();
        }
        /// <summary>
        /// In append mode a newline is inserted only when the existing text is non-empty and does
        /// not already end in one: "A" then "B" gives "A\nB", and "" then "B" gives "B". When
        /// tb_status is missing, the call does nothing.
        /// </summary>
        public void UpdateStatus(string message, bool isError = false, bool append = false)
        {
            if (tb_status == null)
                return;

            string currentText = tb_status.Text ?? string.Empty;
            if (append)
            {
                string separator = currentText.Length > 0 && !currentText.EndsWith("\n", StringComparison.Ordinal) ? "\n" : string.Empty;
                tb_status.Text = currentText + separator + message;
            }
            else
            {
                tb_status.Text = message;
            }

            // Scrolling to the end keeps the newest message visible after both replace and append.
            statusScrollViewer?.ScrollToBottom();
        }

        /// <summary>
        /// Returns non-type levels sorted by ProjectElevation, lowest first, with each name
        /// converted by TurkishText.ToUnicode and paired with its id. PopulateLevels binds the Key
        /// as display text and the Value as the selected value.
        /// </summary>
        public List<KeyValuePair<string, ElementId>> GetProjectLevels()
        {
            using (var collector = new FilteredElementCollector(Doc)
                .OfClass(typeof(Level))
                .WhereElementIsNotElementType())
            {
                return collector
                    .OfType<Level>()
                    .OrderBy(l => l.ProjectElevation)
                    .ToList()
                    .Select(l => new KeyValuePair<string, ElementId>(TurkishText.ToUnicode(l.Name ?? string.Empty), l.Id))
                    .ToList();
            }
        }

        /// <summary>
        /// Fills the level dropdown. When no levels exist, the level scope radio is disabled.
        /// Exceptions are shown in the status text and never rethrown.
        /// </summary>
        public void PopulateLevels()
        {
            try
            {
                var levels = GetProjectLevels();
                if (levels.Count > 0 && combo_levels != null)
                {
                    combo_levels.ItemsSource = levels;
                    combo_levels.DisplayMemberPath = "Key";
                    combo_levels.SelectedValuePath = "Value";
                    // Selects the first, lowest level so the level scope has a default.
                    if (combo_levels.Items.Count > 0)
                        combo_levels.SelectedIndex = 0;
                    UpdateStatus("Levels populated into dropdown.", false, true);
                }
                else
                {
                    UpdateStatus("Warning: No levels found in the project to populate dropdown.", true, true);
                    if (rb_select_level != null) rb_select_level.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                UpdateStatus("Error populating levels dropdown: " + TurkishText.ToUnicode(ex.Message), true, true);
            }
        }

        /// <summary>
        /// Chooses the template file name from the element-type radio buttons; when neither is
        /// checked it falls back to the generic model template. ResolveTemplate then receives the
        /// Revit version and family template folder, and both stay null if reading the application
        /// fails.
        /// </summary>
        public void SetDefaultRftPath()
        {
            string templateFilename;
            string genericType;

            if (rb_element_generic?.IsChecked == true)
            {
                templateFilename = "Metric Generic Model.rft";
                genericType = "Generic Model";
            }
            else if (rb_element_mass?.IsChecked == true)
            {
                templateFilename = "Metric Mass.rft";
                genericType = "Mass Model";
            }
            else
            {
                templateFilename = "Metric Generic Model.rft";
                genericType = "Generic Model";
            }

            string version = null, host = null;
            try { var app = Doc.Application; if (app != null) { version = app.VersionNumber; host = app.FamilyTemplatePath; } } catch { }
            string defaultRft = RoomTo3DService.ResolveTemplate(null, templateFilename, version, host);
            // An empty result clears the path box, so CreateShapesInternal will reject family mode
            // until the user browses for a template.
            if (!string.IsNullOrWhiteSpace(defaultRft))
            {
                if (tb_rft_path != null)
                    tb_rft_path.Text = defaultRft;
                UpdateStatus($"Default {genericType} RFT '{templateFilename}' selected for the current Revit host.", false, true);
            }
            else
            {
                if (tb_rft_path != null)
                    tb_rft_path.Text = string.Empty;
                UpdateStatus(
                    $"Warning: Default {genericType} RFT '{templateFilename}' not selected for the current Revit host. Please browse for one.",
                    true,
                    true);
            }
        }

        /// <summary>
        /// Returns a descriptor whose keys are read elsewhere: "is_generic_model" by
        /// CreateAndLoadSolidFamily, "builtin_category" and "subcategory_name" by DirectShape mode
        /// and SetViewCategoryVisibility, and "category_name" by status messages. Both variants use
        /// the subcategory "RoomShape".
        /// </summary>
        public Dictionary<string, object> GetElementTypeInfo(bool isGenericModel)
        {
            if (isGenericModel)
            {
                return new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["is_generic_model"] = true,
                    ["template_filename"] = "Metric Generic Model.rft",
                    ["category_name"] = "Generic Models",
                    ["builtin_category"] = BuiltInCategory.OST_GenericModel,
                    ["subcategory_name"] = "RoomShape",
                    ["description"] = "Generic Model family instances for room shapes"
                };
            }
            else
            {
                return new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["is_generic_model"] = false,
                    ["template_filename"] = "Metric Mass.rft",
                    ["category_name"] = "Mass",
                    ["builtin_category"] = BuiltInCategory.OST_Mass,
                    ["subcategory_name"] = "RoomShape",
                    ["description"] = "Mass Model family instances for room shapes"
                };
            }
        }

        /// <summary>
        /// The first matching branch picks the scope, in this order: all rooms, manual pick, active
        /// view, WebView level checklist, dropdown level, preselection. If none matches, the list
        /// stays empty. Every branch keeps only rooms with Area &gt; 0 and a Location. The WebView
        /// row filter is applied afterwards to whichever list resulted.
        /// </summary>
        public List<Room> GetSelectedRooms()
        {
            List<Room> roomsToProcess = new List<Room>();

            if (rb_select_all?.IsChecked == true)
            {
                UpdateStatus("Getting all rooms in the project...", false, true);
                // Collects SpatialElements and keeps only Room instances, so areas and spaces drop
                // out.
                using (var collector = new FilteredElementCollector(Doc)
                    .OfClass(typeof(SpatialElement))
                    .WhereElementIsNotElementType())
                {
                    roomsToProcess = collector
                        .OfType<Room>()
                        .Where(r => r.Area > 0 && r.Location != null)
                        .ToList();
                    UpdateStatus($"{roomsToProcess.Count} rooms found in the entire project.", false, true);
                }
            }
            else if (rb_select_manual?.IsChecked == true)
            {
                // PickObjects blocks until the user finishes or presses Esc in Revit.
                UpdateStatus("Select rooms in the model, then choose Finish to accept. Esc cancels the selection.", false, true);
                try
                {
                    var uiDoc = UiDoc;
                    if (uiDoc?.Selection != null)
                    {
                        var selectionRefs = uiDoc.Selection.PickObjects(
                            ObjectType.Element,
                            new RoomTo3DSelectionFilter(),
                            "Select Rooms");

                        roomsToProcess = selectionRefs
                            .Select(r => Doc.GetElement(r.ElementId) as Room)
                            .Where(r => r != null && r.Area > 0 && r.Location != null)
                            .ToList();
                        UpdateStatus($"{roomsToProcess.Count} rooms selected manually.", false, true);
                    }
                    else
                    {
                        UpdateStatus("No active UI document available for manual selection.", true, true);
                        return new List<Room>();
                    }
                }
                catch (Exception ex)
                {
                    var message = ex.Message ?? string.Empty;
                    // A cancelled pick is recognised by "cancel" in the exception message,
                    // ignoring case; any other exception is reported as an error. Both cases
                    // return an empty list.
                    if (message.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        UpdateStatus("Room selection cancelled by user.", true, true);
                    }
                    else
                    {
                        UpdateStatus("Error during manual room selection: " + ex.Message, true, true);
                    }
                    return new List<Room>();
                }
            }
            else if (rb_select_active_view?.IsChecked == true)
            {
                var activeView = Doc.ActiveView;
                // Assembly views are rejected with a status message before any collection.
                if (activeView == null || activeView.IsAssemblyView)
                {
                    UpdateStatus("No suitable active project view found.", true, true);
                    return new List<Room>();
                }
                // A view that cannot iterate elements throws instead of returning empty, so
                // callers see an ArgumentException they must handle.
                if (!FilteredElementCollector.IsViewValidForElementIteration(Doc, activeView.Id))
                    throw new ArgumentException("The active view cannot collect rooms. Choose a plan/3D view or another room scope.");

                using (var collector = new FilteredElementCollector(Doc, activeView.Id)
                    .OfClass(typeof(SpatialElement))
                    .WhereElementIsNotElementType())
                {
                    roomsToProcess = collector
                        .OfType<Room>()
                        .Where(r => r.Area > 0 && r.Location != null)
                        .ToList();
                    UpdateStatus($"{roomsToProcess.Count} rooms found in active view '{activeView.Name}'.", false, true);
                }
            }
            else if (WebViewUseByLevelChecklist)
            {
                // Builds the wanted level set: blanks and "__NONE__" are removed, names are
                // trimmed, and matching ignores case. For example, [" L1 ", "__NONE__", ""]
                // becomes {"L1"}.
                var wantedLevels = new HashSet<string>(
                    (WebViewSelectedLevelNames ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x) && x != "__NONE__").Select(x => x.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                if (wantedLevels.Count == 0)
                {
                    UpdateStatus("Çoklu kat seçiminde (By Level) hiçbir kat seçilmedi; işlem yapılmadı.", true, true);
                    return new List<Room>();
                }

                // This collector is disposed in the finally below rather than in a using block,
                // and it is only enumerated inside the try.
                var collector = new FilteredElementCollector(Doc)
                    .OfClass(typeof(SpatialElement))
                    .WhereElementIsNotElementType();
                try
                {
                    roomsToProcess = collector
                        .OfType<Room>()
                        .Where(r => r.Area > 0 && r.Location != null)
                        .Where(r =>
                            {
                                // Each room's level name is converted and trimmed the same way as
                                // the wanted names. A room with no valid level gets "", which
                                // never matches because blanks were removed from the set.
                                Element level = r.LevelId != null && r.LevelId != ElementId.InvalidElementId
                                    ? Doc.GetElement(r.LevelId)
                                    : null;
                                string levelName = level != null ? TurkishText.ToUnicode(level.Name ?? string.Empty).Trim() : string.Empty;
                                return wantedLevels.Contains(levelName);
                            })
                        .ToList();
                    UpdateStatus($"{roomsToProcess.Count} rooms found across {wantedLevels.Count} selected level(s).", false, true);
                }
                finally { collector?.Dispose(); }
            }
            else if (rb_select_level?.IsChecked == true)
            {
                // The dropdown item must be a KeyValuePair produced by GetProjectLevels; any other
                // item or no selection returns an empty list.
                if (combo_levels?.SelectedItem is KeyValuePair<string, ElementId> selectedLevelKvp)
                {
                    ElementId levelId = selectedLevelKvp.Value;
                    string levelName = selectedLevelKvp.Key;

                    if (levelId != null && levelId != ElementId.InvalidElementId)
                    {
                        // Filters on the ROOM_LEVEL_ID parameter inside the collector, so only
                        // rooms on the selected level are returned.
                        using (var provider = new ParameterValueProvider(new ElementId(BuiltInParameter.ROOM_LEVEL_ID)))
                        using (var rule = new FilterElementIdRule(provider, new FilterNumericEquals(), levelId))
                        using (var filter = new ElementParameterFilter(rule))
                        using (var collector = new FilteredElementCollector(Doc)
                            .OfClass(typeof(SpatialElement))
                            .WherePasses(filter)
                            .WhereElementIsNotElementType())
                        {
                            roomsToProcess = collector
                                .OfType<Room>()
                                .Where(r => r.Area > 0 && r.Location != null)
                                .ToList();
                            UpdateStatus($"{roomsToProcess.Count} rooms found on level '{levelName}'.", false, true);
                        }
                    }
                    else
                    {
                        UpdateStatus("Selected level is invalid or Level ID not found.", true, true);
                        return new List<Room>();
                    }
                }
                else
                {
                    UpdateStatus("No level selected from the dropdown.", true, true);
                    return new List<Room>();
                }
            }
            else if (rb_select_preselected?.IsChecked == true)
            {
                var uiDoc = UiDoc;
                if (uiDoc?.Selection != null)
                {
                    // Preselection keeps only selected rooms that pass the area and location
                    // checks; other selected elements are dropped silently.
                    var preselectedIds = uiDoc.Selection.GetElementIds();
                    if (preselectedIds == null || preselectedIds.Count == 0)
                    {
                        UpdateStatus("No elements were pre-selected in Revit.", true, true);
                        return new List<Room>();
                    }

                    roomsToProcess = preselectedIds
                        .Select(id => Doc.GetElement(id) as Room)
                        .Where(r => r != null && r.Area > 0 && r.Location != null)
                        .ToList();
                    UpdateStatus($"{roomsToProcess.Count} pre-selected rooms found.", false, true);
                }
                else
                {
                    UpdateStatus("No active UI document available for pre-selection.", true, true);
                    return new List<Room>();
                }
            }

            // Row filter for the WebView table. A null list skips it. A non-empty allowed set
            // keeps only rooms whose Ids.Text id is in the set, compared ordinally; with allowed
            // {"101"} and rooms 101 and 102, only 101 remains. An all-blank list keeps every room
            // unless WebViewExplicitRowSelectionTouched is set, in which case nothing is
            // processed.
            if (WebViewSelectedRoomIds != null && roomsToProcess.Count > 0)
            {
                var allowedSet = new HashSet<string>((WebViewSelectedRoomIds ?? new List<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x) && x != "__NONE__")
                    .Select(x => x.Trim()), StringComparer.Ordinal);
                if (allowedSet.Count > 0)
                {
                    roomsToProcess = roomsToProcess
                        .Where(r => allowedSet.Contains(Ids.Text(r.Id)))
                        .ToList();
                }
                else if (WebViewExplicitRowSelectionTouched)
                {
                    UpdateStatus("Tabloda seçili hiçbir oda kalmadığı için işlem durduruldu.", true, true);
                    return new List<Room>();
                }
            }

            // An empty result only adds a status line; callers decide whether to stop.
            if (roomsToProcess.Count == 0)
            {
                UpdateStatus("No valid rooms found to process based on selection criteria.", true, true);
            }

            return roomsToProcess;
        }
        /// <summary>
        /// Text with an explicit length unit is parsed as a project length; plain text is read as a
        /// number in fromUnitTypeId. Either way the result is in internal units.
        /// </summary>
        private double ConvertToInternalUnits(string valueStr, ForgeTypeId fromUnitTypeId)
        {
            if (Units.HasExplicitLengthUnitNotation(valueStr))
                return Units.ParseProjectLength(Doc, valueStr, true, true, fromUnitTypeId);
            return Units.ConvertToInternalUnits(valueStr, fromUnitTypeId);
        }

        /// <summary>
        /// Reads both offsets in the project's display length unit; a missing text box counts as
        /// "0".
        /// </summary>
        public (double bottomOffset, double topOffset) GetOffsetsFromUi()
        {
            ForgeTypeId projectDisplayUnits = Units.GetActiveProjectDisplayUnitsForgeTypeIdForLength(Doc);

            double bottomOffset = ConvertToInternalUnits(tb_bottom_offset?.Text ?? "0", projectDisplayUnits);
            double topOffset = ConvertToInternalUnits(tb_top_offset?.Text ?? "0", projectDisplayUnits);

            return (bottomOffset, topOffset);
        }

        /// <summary>
        /// Returns the bottom elevation and height in internal feet. It throws ArgumentException
        /// when the room has no level or no lower-offset parameter, or when no height method
        /// applies. UI offsets are applied on every path through RoomTo3DRules.VerticalExtent.
        /// </summary>
        public (double bottomOffset, double height) CalculateExtrusionParams(Room room)
        {
            Level level = Doc.GetElement(room.LevelId) as Level;
            if (level == null)
            {
                throw new ArgumentException("Selected room has no valid level");
            }

            Parameter baseOffsetParam = room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET);
            if (baseOffsetParam == null)
            {
                throw new ArgumentException("Selected room has no base offset parameter");
            }

            // Offsets are read before the branch so that the boundary-solid path and the
            // level-based path both apply them.
            var offsets = GetOffsetsFromUi();
            double bottomOffset = offsets.bottomOffset;
            double topOffset = offsets.topOffset;

            if (UseBoundarySolidHeight)
            {
                var (boundarySolid, solidBase, solidHeight) = RoomTo3DService.ExtractRoomBoundarySolid(Doc, room);
                // The boundary solid is used only when it exists and is taller than 0.05 ft. Its
                // base is already absolute, so the base offset passed is 0.0.
                if (boundarySolid != null && solidHeight > 0.05)
                {
                    // Only the base and height are needed here, so the solid is disposed at once.
                    boundarySolid.Dispose();
                    return RoomTo3DRules.VerticalExtent(solidBase, 0.0, solidHeight, bottomOffset, topOffset);
                }
            }

            // A checked fixed-height radio takes priority. When the boundary solid was rejected,
            // the code falls back to the room's upper-offset height even if the unbounded radio is
            // not checked.
            double heightFromGround;
            if (rb_height_fixed?.IsChecked == true)
            {
                ForgeTypeId projectDisplayUnits = Units.GetActiveProjectDisplayUnitsForgeTypeIdForLength(Doc);
                // The fixed height text is read in display units, and "2700" is used when the box
                // is missing.
                heightFromGround = ConvertToInternalUnits(tb_fixed_height?.Text ?? "2700", projectDisplayUnits);
            }
            else if (rb_height_unbounded?.IsChecked == true || UseBoundarySolidHeight)
            {
                Parameter unboundedParam = room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET);
                if (unboundedParam == null)
                {
                    throw new ArgumentException("Selected room has no unbounded height parameter");
                }
                heightFromGround = unboundedParam.AsDouble();
            }
            else
            {
                throw new ArgumentException("Choose a room height method");
            }

            // The level's project elevation plus the room's base offset gives the base, to which
            // the height and both UI offsets are applied.
            return RoomTo3DRules.VerticalExtent(
                level.ProjectElevation,
                baseOffsetParam.AsDouble(),
                heightFromGround,
                bottomOffset,
                topOffset);
        }

        /// <summary>
        /// Collects everything RoomShapeIdentity compares for one room: profile, extent, level
        /// UniqueId, category, template hash and an options record. The creation context is checked
        /// first. The boundary loops join _ownedProfiles unless trackProfile is false, which the
        /// Refresh path uses.
        /// </summary>
        private RoomShapeRequest BuildRoomShapeRequest(Room room, Room3DModelContext context, string templateHash, bool trackProfile = true)
        {
            RoomTo3DService.RequireCreationContext(Doc, context);
            // Falls back to 0.0026 ft when the application object is unavailable.
            double tolerance = Doc.Application?.ShortCurveTolerance ?? 0.0026;
            // A missing or empty boundary throws before any extent is calculated.
            var profileLoops = RoomTo3DService.GetRoomBoundaryCurves(room, tolerance);
            if (profileLoops == null || profileLoops.Count == 0)
                throw new ArgumentException("Room has no valid boundary for a shape");
            if (trackProfile)
                _ownedProfiles.AddRange(profileLoops);

            var (bottom, height) = CalculateExtrusionParams(room);
            var level = Doc.GetElement(room.LevelId) as Level;
            if (level == null)
                throw new ArgumentException("Room level is no longer available");
            // Offsets are read again here only to record them in the options dictionary.
            var offsets = GetOffsetsFromUi();
            return new RoomShapeRequest
            {
                Room = room,
                Prefix = (tb_family_prefix?.Text ?? string.Empty).Trim(),
                RoomData = RoomTo3DService.ReadExtendedRoomData(Doc, room),
                Profile = profileLoops,
                Bottom = bottom,
                Height = height,
                LevelUid = level.UniqueId,
                Generic = rb_element_generic?.IsChecked == true,
                Context = context,
                TemplateHash = templateHash,
                Options = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["bottom_top_offsets"] = new List<object> { offsets.bottomOffset, offsets.topOffset },
                    ["height_fixed"] = rb_height_fixed?.IsChecked == true && !UseBoundarySolidHeight,
                    ["height_unbounded"] = rb_height_unbounded?.IsChecked == true || UseBoundarySolidHeight,
                    ["boundary_solid"] = UseBoundarySolidHeight,
                    ["creation_mode"] = CreationMode,
                    ["copy_flags"] = $"{CopyParamName},{CopyParamNumber},{CopyParamDepartment},{CopyParamLevel},{CopyParamArea},{CopyParamVolume}"
                },
                Refresh = () => BuildRoomShapeRequest(
                    room,
                    context,
                    string.Equals(CreationMode, "direct_shape", StringComparison.OrdinalIgnoreCase)
                        ? "direct_shape" : RoomShapeIdentity.TemplateDigest(tb_rft_path?.Text ?? string.Empty),
                    false)
            };
        }

        /// <summary>
        /// Checks every family in the document for an exact, case-sensitive name match.
        /// </summary>
        public bool FamilyExistsInProject(string familyName)
        {
            using (var collector = new FilteredElementCollector(Doc).OfClass(typeof(Family)))
            {
                foreach (Element element in collector)
                {
                    Family family = element as Family;
                    if (family != null && string.Equals(family.Name, familyName, StringComparison.Ordinal))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Steps: sanitise the name, move the profile to the origin, check that the height is
        /// positive, open the template as a new family document, build geometry, parameters and
        /// subcategory in one family transaction, save to a unique temporary folder, load into Doc,
        /// and return the first symbol together with the profile offsets the caller needs to place
        /// the instance back in position.
        /// </summary>
        private (FamilySymbol symbol, (double offsetX, double offsetY, double offsetZ) profileOffsets) CreateAndLoadSolidFamily(
            string familyNameStr,
            IList<CurveLoop> curveLoopsForExtrusion,
            double extrusionHeightInFamily,
            string rftPathStr,
            IDictionary<string, string> roomData,
            IDictionary<string, object> elementTypeInfo)
        {
            Document familyDocument = null;
            string tempDir = null;
            try
            {
                // For example, "RS:101/A" becomes "RS_101_A" for use as the file name.
                string safeFamilyName = new string(familyNameStr.Select(c => InvalidFilenameChars.Contains(c) ? '_' : c).ToArray());
                var (profile, profileOffsets) = RoomTo3DService.TranslateProfile(curveLoopsForExtrusion);
                // The translated loops are new CurveLoops, so they are tracked for disposal too.
                _ownedProfiles.AddRange(profile);
                double height = RoomTo3DRules.PositiveHeight(extrusionHeightInFamily, "Room shape height");

                familyDocument = Doc.Application.NewFamilyDocument(rftPathStr);
                if (familyDocument == null)
                    throw new InvalidOperationException("Revit could not open the selected family template");
                // The generic flag is read through PyText.Truthy; when the key is missing the flag
                // is false.
                bool isGeneric = elementTypeInfo.TryGetValue("is_generic_model", out object genericValue) && PyText.Truthy(genericValue);
                string subcatName = elementTypeInfo.TryGetValue("subcategory_name", out object subcatValue) && subcatValue != null
                    ? subcatValue.ToString()
                    : "RoomShape";

                // This transaction runs on the family document, not the project. It holds the
                // form, the room parameters and the subcategory assignment.
                Transactions.ExecuteChecked(familyDocument, "Create Room Shape Geometry", () =>
                {
                    GenericForm genericForm = RoomTo3DService.CreateFamilyGeometry(familyDocument, profile, height, isGeneric);

                    RoomTo3DService.EnsureRoomParameters(
                        familyDocument,
                        CopyParamName,
                        CopyParamNumber,
                        CopyParamDepartment,
                        CopyParamLevel,
                        CopyParamArea,
                        CopyParamVolume);

                    var owner = familyDocument.OwnerFamily;
                    var familyCat = owner?.FamilyCategory;
                    if (familyCat != null)
                    {
                        Category subcat = null;
                        // Reuses a subcategory with the exact name or creates one when the
                        // category allows it. The form is placed in it so that
                        // SetViewCategoryVisibility can show it by that name.
                        foreach (Category sc in familyCat.SubCategories)
                        {
                            if (string.Equals(sc.Name, subcatName, StringComparison.Ordinal))
                            {
                                subcat = sc;
                                break;
                            }
                        }
                        if (subcat == null && familyCat.CanAddSubcategory)
                            subcat = familyDocument.Settings.Categories.NewSubcategory(familyCat, subcatName);
                        if (subcat != null)
                            genericForm.Subcategory = subcat;
                    }
                });

                // A GUID-named folder, formatted "N", keeps repeated runs from colliding on the
                // same .rfa path.
                tempDir = Path.Combine(Path.GetTempPath(), "Veltavex_RoomShape_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
                string rfaPath = Path.Combine(tempDir, safeFamilyName + ".rfa");

                using (var saveOptions = new SaveAsOptions { OverwriteExistingFile = true })
                    familyDocument.SaveAs(rfaPath, saveOptions);
                // Cancellation is checked after saving and before the family is loaded into the
                // project.
                CheckCancelled();

                Family loadedFamily = familyDocument.LoadFamily(Doc, new RoomShapeFamilyLoadOptions(true));
                if (loadedFamily == null)
                    throw new InvalidOperationException($"Revit did not load family '{safeFamilyName}'");

                var symbolIds = loadedFamily.GetFamilySymbolIds().ToList();
                if (symbolIds.Count == 0)
                    throw new InvalidOperationException("Loaded room-shape family has no symbol");
                // Only the first symbol of the loaded family is used.
                FamilySymbol familySymbol = Doc.GetElement(symbolIds[0]) as FamilySymbol;
                if (familySymbol == null)
                    throw new InvalidOperationException("Loaded room-shape symbol is unavailable");

                return (familySymbol, profileOffsets);
            }
            finally
            {
                try
                {
                    // Closes the family document without saving. If closing fails, the exception
                    // still lets the inner finally remove the temporary folder.
                    if (familyDocument != null && !familyDocument.Close(false))
                        throw new InvalidOperationException("Temporary room-shape family document could not be closed");
                }
                finally
                {
                    if (!string.IsNullOrEmpty(tempDir))
                    {
                        // Errors while deleting the temporary folder are ignored.
                        try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first three-dimensional ViewFamilyType, or null when none exists or
        /// collection throws; it creates nothing.
        /// </summary>
        private ViewFamilyType GetOrCreate3DViewType()
        {
            try
            {
                using (var collector = new FilteredElementCollector(Doc).OfClass(typeof(ViewFamilyType)))
                {
                    foreach (Element e in collector)
                    {
                        ViewFamilyType vft = e as ViewFamilyType;
                        if (vft != null && vft.ViewFamily == ViewFamily.ThreeDimensional)
                            return vft;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Hides every hideable category, shows the root category taken from the descriptor
        /// (generic models by default), shows the named subcategory, and hides that category's
        /// other subcategories. Siblings are hidden only when the named subcategory is found.
        /// Errors are swallowed, and callers run it inside an open transaction.
        /// </summary>
        private void SetViewCategoryVisibility(View3D view3D, IDictionary<string, object> elementTypeInfo)
        {
            try
            {
                BuiltInCategory rootCat;
                if (elementTypeInfo != null && elementTypeInfo.TryGetValue("builtin_category", out object bCatObj) && bCatObj is BuiltInCategory bCat)
                    rootCat = bCat;
                else
                    rootCat = BuiltInCategory.OST_GenericModel;

                string subcatName = elementTypeInfo != null && elementTypeInfo.TryGetValue("subcategory_name", out object scObj) && scObj != null
                    ? scObj.ToString()
                    : "RoomShape";

                Categories cats = Doc.Settings.Categories;

                foreach (Category cat in cats)
                {
                    try
                    {
                        if (view3D.CanCategoryBeHidden(cat.Id))
                            view3D.SetCategoryHidden(cat.Id, true);
                    }
                    catch
                    {
                    }
                }

                Category catGeneric = cats[rootCat];
                if (catGeneric != null)
                {
                    if (view3D.CanCategoryBeHidden(catGeneric.Id))
                        view3D.SetCategoryHidden(catGeneric.Id, false);

                    Category subcatRoom = null;
                    foreach (Category subcat in catGeneric.SubCategories)
                    {
                        if (string.Equals(subcat.Name, subcatName, StringComparison.Ordinal))
                        {
                            subcatRoom = subcat;
                            break;
                        }
                    }
                    if (subcatRoom != null)
                    {
                        if (view3D.CanCategoryBeHidden(subcatRoom.Id))
                            view3D.SetCategoryHidden(subcatRoom.Id, false);

                        foreach (Category sc in catGeneric.SubCategories)
                        {
                            if (!string.Equals(sc.Name, subcatName, StringComparison.Ordinal))
                            {
                                try
                                {
                                    if (view3D.CanCategoryBeHidden(sc.Id))
                                        view3D.SetCategoryHidden(sc.Id, true);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reuses a non-template View3D named exactly "3d_RoomShapes" and updates it, or else
        /// creates an isometric view with that name. Review contexts are configured only when the
        /// list is non-empty. TransactionCleanupError propagates; any other failure returns null.
        /// </summary>
        public View3D Create3DViewWithRoomShapes(IDictionary<string, object> elementTypeInfo, IReadOnlyList<Room3DModelContext> contexts)
        {
            try
            {
                View3D existingView = null;
                using (var collector = new FilteredElementCollector(Doc).OfClass(typeof(View3D)))
                {
                    foreach (Element e in collector)
                    {
                        View3D v3d = e as View3D;
                        if (v3d != null && !v3d.IsTemplate && string.Equals(v3d.Name, "3d_RoomShapes", StringComparison.Ordinal))
                        {
                            existingView = v3d;
                            break;
                        }
                    }
                }

                if (existingView != null)
                {
                    // The existing view gets a fresh visibility and review-context setup so it
                    // matches the current element type and rooms.
                    Transactions.ExecuteChecked(Doc, "Update 3D View Visibility", () =>
                    {
                        SetViewCategoryVisibility(existingView, elementTypeInfo);
                        if (contexts != null && contexts.Count > 0)
                            RoomTo3DService.ConfigureReviewContext(Doc, existingView, contexts);
                    });
                    return existingView;
                }

                // Without a three-dimensional view type, no view is created and null is returned.
                ViewFamilyType viewType3D = GetOrCreate3DViewType();
                if (viewType3D == null)
                    return null;

                return Transactions.ExecuteChecked(Doc, "Create 3D View for Room Shapes", () =>
                {
                    View3D newView = View3D.CreateIsometric(Doc, viewType3D.Id)
                        ?? throw new InvalidOperationException("View3D.CreateIsometric returned null.");
                    newView.Name = "3d_RoomShapes";

                    SetViewCategoryVisibility(newView, elementTypeInfo);
                    if (contexts != null && contexts.Count > 0)
                        RoomTo3DService.ConfigureReviewContext(Doc, newView, contexts);
                    return newView;
                });
            }
            catch (Exception ex) when (ex is not TransactionCleanupError)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the referenced element is not a room.
        /// </summary>
        private Room GetRoomById(Reference reference)
        {
            return Doc.GetElement(reference.ElementId) as Room;
        }

        /// <summary>
        /// Returns null when the element is not a room.
        /// </summary>
        private Room GetRoomById(ElementId id)
        {
            return Doc.GetElement(id) as Room;
        }

        private void on_closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A close request during a running command asks it to roll back instead.
            if (_running)
            {
                _cancelRequested = true;
                e.Cancel = true;
                UpdateStatus("Cancelling; rolling back all room shapes...", false, true);
            }
        }

        /// <summary>
        /// A synchronous Invoke of an empty action at Background priority returns only after queued
        /// higher-priority work has run, so clicks, close requests and progress redraws are handled
        /// during the long synchronous loops. Exceptions are ignored.
        /// </summary>
        private static void PumpWpfEvents()
        {
            try
            {
                Application.Current?.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
            }
            catch { }
        }

        /// <summary>
        /// Checks for cancellation both before and after pumping events, so a close or studio
        /// request raised while the queue is drained is caught at once. A document that is no
        /// longer valid or active throws InvalidOperationException, which is reported as a failure
        /// and not as a cancellation.
        /// </summary>
        public void CheckCancelled()
        {
            if (_cancelRequested || (StudioCancellation?.Invoke() ?? false))
                throw new RoomShapeCancelled("Room shape creation cancelled");
            PumpWpfEvents();
            if (_cancelRequested || (StudioCancellation?.Invoke() ?? false))
                throw new RoomShapeCancelled("Room shape creation cancelled");
            if (!Doc.IsValidObject || (UiDoc != null && !UiDoc.Document.Equals(Doc)))
                throw new InvalidOperationException("The original project is no longer active");
        }

        /// <summary>
        /// Resolves the current scope, which prompts the user in manual mode, highlights the rooms
        /// in Revit, and lists up to ten samples as "name (number)". Highlighting errors are
        /// ignored, and any other error goes to the status text.
        /// </summary>
        public void PreviewSelection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var rooms = GetSelectedRooms();
            if (rooms.Count == 0)
            {
                UpdateStatus("No rooms found for current selection.", false, true);
            }
            else
            {
                UpdateStatus($"Preview: {rooms.Count} room(s) will be processed.", false, true);
                try
                {
                    var uiDoc = UiDoc;
                    if (uiDoc?.Selection != null)
                    {
                        var ids = rooms.Where(r => r.Id != null).Select(r => r.Id).ToList();
                        uiDoc.Selection.SetElementIds(ids);
                    }
                }
                catch
                {
                }

                var sampleNames = new List<string>();
                foreach (var pr in rooms.Take(10))
                {
                    var data = RoomTo3DService.ReadRoomData(pr);
                    sampleNames.Add(data["name"] + " (" + data["number"] + ")");
                }
                if (sampleNames.Count > 0)
                {
                    UpdateStatus("Sample: " + string.Join(", ", sampleNames), false, true);
                }
            }
            }
            catch (Exception ex)
            {
                UpdateStatus("Room selection could not be checked: " + ex.Message, true, true);
            }
        }

        /// <summary>
        /// Scans Generic Models and Mass instances. DirectShapes match on a name prefix or on the
        /// "RoomTo3D:" marker in Comments, which DirectShape mode writes. Other elements match on a
        /// family name prefix or on having a "PAA_Roombook_Room_Name" parameter. An empty prefix
        /// disables prefix matching, and a missing text box uses "RoomShape_".
        /// </summary>
        public void SelectShapes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var prefix = (tb_family_prefix?.Text ?? "RoomShape_").Trim();
                var idsToSelect = new List<ElementId>();
                var validCats = new[] { BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Mass };

                foreach (var catEnum in validCats)
                {
                    using (var collector = new FilteredElementCollector(Doc)
                        .OfCategory(catEnum)
                        .WhereElementIsNotElementType())
                    {
                        foreach (var el in collector)
                        {
                            if (el is DirectShape ds)
                            {
                                var dsName = TurkishText.ToUnicode(ds.Name ?? string.Empty);
                                var dsComments = Parameters.GetParamString(ds, "Comments", string.Empty);
                                if ((!string.IsNullOrEmpty(prefix) && dsName.StartsWith(prefix, StringComparison.Ordinal)) ||
                                    dsComments.IndexOf("RoomTo3D:", StringComparison.Ordinal) >= 0)
                                {
                                    idsToSelect.Add(ds.Id);
                                }
                            }
                            else
                            {
                                string familyName = ((el as FamilyInstance)?.Symbol?.Family?.Name) ?? string.Empty;
                                bool hasParams = el.GetParameters("PAA_Roombook_Room_Name")?.Count > 0;
                                if ((!string.IsNullOrEmpty(prefix) && familyName.StartsWith(prefix, StringComparison.Ordinal)) ||
                                    hasParams)
                                {
                                    idsToSelect.Add(el.Id);
                                }
                            }
                        }
                    }
                }

                if (idsToSelect.Count == 0)
                {
                    UpdateStatus("No 3D room shape instances found in the project yet.", false, true);
                    return;
                }

                UiDoc?.Selection?.SetElementIds(idsToSelect);
                UpdateStatus($"Selected {idsToSelect.Count} 3D room shape instance(s) in the Revit viewport.", false, true);
            }
            catch (Exception ex)
            {
                UpdateStatus("Could not select 3D room shapes: " + ex.Message, true, true);
            }
        }

        /// <summary>
        /// Finds the non-template view named exactly "3d_RoomShapes" and asks Revit to switch to
        /// it. If no such view exists, it only reports that in the status text.
        /// </summary>
        public void Open3DView_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                View3D target3D = null;
                using (var collector = new FilteredElementCollector(Doc).OfClass(typeof(View3D)))
                {
                    foreach (Element el in collector)
                    {
                        View3D candidate = el as View3D;
                        if (candidate != null && !candidate.IsTemplate && string.Equals(candidate.Name, "3d_RoomShapes", StringComparison.Ordinal))
                        {
                            target3D = candidate;
                            break;
                        }
                    }
                }

                if (target3D == null)
                {
                    UpdateStatus("View '3d_RoomShapes' does not exist yet. Create room shapes first.", false, true);
                    return;
                }

                UiDoc?.RequestViewChange(target3D);
                UpdateStatus("Requested view change to '3d_RoomShapes'.", false, true);
            }
            catch (Exception ex)
            {
                UpdateStatus("Could not activate '3d_RoomShapes': " + ex.Message, true, true);
            }
        }

        /// <summary>
        /// Builds the rows for the HTML report table. Selection errors become an empty list. With
        /// fallbackAll, an empty result checks the "all rooms" radio and retries, and that radio
        /// change stays in the UI afterwards.
        /// </summary>
        public List<Dictionary<string, object>> BuildRoom3DRecords(bool fallbackAll = false)
        {
            List<Room> rooms;

            try
            {
                rooms = GetSelectedRooms();
            }
            catch
            {
                rooms = new List<Room>();
            }

            if (rooms.Count == 0 && fallbackAll && rb_select_all != null)
            {
                try
                {
                    rb_select_all.IsChecked = true;
                    if (rb_select_active_view != null) rb_select_active_view.IsChecked = false;
                    rooms = GetSelectedRooms();
                }
                catch
                {
                    rooms = new List<Room>();
                }
            }

            var prefix = (tb_family_prefix?.Text ?? "RoomShape_").Trim();
            var records = new List<Dictionary<string, object>>();
            // Room ids that InspectExistingRoom3DConflicts reports as conflicts, using
            // "RoomShape_" when the prefix is empty; entries without "room_id" add "".
            var existingRoom3dIds = new HashSet<string>(
                RoomTo3DService.InspectExistingRoom3DConflicts(Doc, rooms,
                    string.IsNullOrEmpty(prefix) ? "RoomShape_" : prefix, StudioCancellation)
                    .Select(c => c.TryGetValue("room_id", out object v) && v != null ? v.ToString() : string.Empty),
                StringComparer.Ordinal);
            var existingFamilyNames = CollectExistingFamilyNames();

            for (int i = 0; i < rooms.Count; i++)
            {
                // Cancellation is polled at i = 0, 25, 50 and so on, which keeps the cost low on
                // large projects.
                if (i % 25 == 0 && (StudioCancellation?.Invoke() ?? false))
                    throw new RoomShapeCancelled("Room shape creation cancelled");
                var room = rooms[i];
                var roomIdText = Ids.Text(room.Id);
                var roomData = RoomTo3DService.ReadExtendedRoomData(Doc, room);
                var number = roomData["number"];
                // The name comes from RoomTo3DRules.BuildGeneratedRoomFamilyName with the prefix,
                // room number, id text and row index.
                var familyName = RoomTo3DRules.BuildGeneratedRoomFamilyName(
                    string.IsNullOrEmpty(prefix) ? "RoomShape_" : prefix, number, roomIdText, i);

                // The height defaults to 2.7 m when CalculateExtrusionParams throws. Otherwise
                // feet are converted at 0.3048 with a 0.1 m floor: 9 ft gives 2.7432, shown as
                // 2.74.
                double heightM = 2.7;
                try
                {
                    double heightFeet = CalculateExtrusionParams(room).height;
                    heightM = Math.Max(0.1, heightFeet * 0.3048);
                }
                catch
                {
                }

                // A row is "Already Exists" when its room is in the conflict set or its generated
                // family name is already loaded.
                bool alreadyExists = existingRoom3dIds.Contains(roomIdText)
                    || existingFamilyNames.Contains(familyName);

                records.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["room_id"] = roomIdText,
                    ["room_number"] = number,
                    ["room_name"] = roomData["name"],
                    ["department"] = string.IsNullOrEmpty(roomData["department"]) ? "-" : roomData["department"],
                    ["level_name"] = roomData.TryGetValue("level", out string lvlName) ? lvlName : "-",
                    ["area_m2"] = Math.Round(room.Area * 0.09290304, 2),
                    ["height_m"] = Math.Round(heightM, 2),
                    ["family_name"] = familyName,
                    ["status"] = alreadyExists ? "Already Exists" : "Ready"
                });
            }

            return records;
        }

        /// <summary>
        /// Returns every non-empty family name, case-sensitive. If collection throws, the names
        /// gathered so far are returned, possibly none.
        /// </summary>
        private HashSet<string> CollectExistingFamilyNames()
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                using (var collector = new FilteredElementCollector(Doc).OfClass(typeof(Family)))
                {
                    foreach (Element el in collector)
                    {
                        Family family = el as Family;
                        if (family != null && !string.IsNullOrEmpty(family.Name))
                            names.Add(family.Name);
                    }
                }
            }
            catch
            {
            }

            return names;
        }

        /// <summary>
        /// Builds the records with fallbackAll and renders the report. The callback sends each
        /// studio action from the page to a RoomTo3DStudio bound to this window, together with
        /// _ctx. The path shown comes from "output_path", or is empty when that key is missing.
        /// </summary>
        public void OpenHtmlReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var records = BuildRoom3DRecords(fallbackAll: true);
                var handler = new RoomTo3DStudio(this);
                string outputPath = RoomTo3DService.RenderRoomTo3DHtmlReport(
                    records,
                    null,
                    true,
                    this,
                    Doc,
                    UiDoc,
                    (Func<string, IDictionary<string, object>, string>)((subAction, payload) => handler.ExecuteStudioAction(_ctx, subAction, payload)))
                    .TryGetValue("output_path", out object value)
                    ? value?.ToString() ?? string.Empty
                    : string.Empty;

                UpdateStatus("HTML rapor açıldı: " + outputPath, false, true);
            }
            catch (Exception ex)
            {
                UpdateStatus("HTML rapor oluşturulamadı: " + ex.Message, true, true);
            }
        }

        /// <summary>
        /// The dialog opens in the current template's folder only if that file exists. A chosen
        /// file replaces the path and replaces the status text.
        /// </summary>
        public void BrowseRFT_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Revit Family Template Files (*.rft)|*.rft",
                Title = "Select Revit Family Template (.rft)"
            };

            string currentRft = tb_rft_path?.Text ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(currentRft) && System.IO.File.Exists(currentRft))
            {
                dlg.InitialDirectory = System.IO.Path.GetDirectoryName(currentRft);
            }

            if (dlg.ShowDialog(this) == true)
            {
                if (tb_rft_path != null)
                    tb_rft_path.Text = dlg.FileName;
                UpdateStatus("RFT selected: " + System.IO.Path.GetFileName(dlg.FileName), false, false);
            }
        }

        /// <summary>
        /// Guards against re-entry, resets the outcome flags and the cancel request, and disables
        /// the window content during the run. The retain predicate treats a null result as not to
        /// be kept. The finally block disposes every tracked profile and re-enables the UI whatever
        /// the outcome.
        /// </summary>
        public void CreateShapes_Click(object sender, RoutedEventArgs e)
        {
            if (_running)
                return;
            _running = true;
            LastOperationSucceeded = false;
            LastOperationCancelled = false;
            _cancelRequested = false;
            VeltavexTheme.BeginWindowOperation(this, "3B oda hacimleri oluşturuluyor...", 10);
            if (Content is UIElement root) root.IsEnabled = false;
            Dictionary<string, object> result = null;
            try
            {
                result = Transactions.AtomicOperation(
                    Doc,
                    "Create Room Shapes",
                    CreateShapesInternal,
                    res => res != null && Transactions.DefaultAtomicRetain(res));
            }
            catch (RoomShapeCancelled ex)
            {
                LastOperationCancelled = true;
                var message = Transactions.OperationFailureMessage(ex, result);
                UpdateStatus(message, false, false);
                VeltavexTheme.CancelWindowProgress(this, message);
            }
            catch (Exception ex)
            {
                var message = Transactions.OperationFailureMessage(ex, result);
                UpdateStatus(message, true, false);
                VeltavexTheme.SetWindowProgressError(this, message);
            }
            finally
            {
                // Profiles are disposed only here, after every transaction that used them has
                // ended.
                foreach (CurveLoop profile in _ownedProfiles)
                    profile.Dispose();
                _ownedProfiles.Clear();

                _running = false;
                if (Content is UIElement enabledRoot) enabledRoot.IsEnabled = true;
            }

            // A null result means CreateShapesInternal stopped on validation or found no rooms; it
            // has already written the reason to the status text.
            if (result != null)
            {
                LastOperationSucceeded = true;
                int created = result.TryGetValue("created", out object createdValue)
                    ? Convert.ToInt32(createdValue, CultureInfo.InvariantCulture) : 0;
                int skipped = result.TryGetValue("skipped", out object skippedValue)
                    ? Convert.ToInt32(skippedValue, CultureInfo.InvariantCulture) : 0;
                // "Failed: 0" is fixed because any failed room makes CreateShapesInternal throw
                // instead of returning.
                var message = $"Created: {created}. Existing shapes/families skipped: {skipped}. Failed: 0.";
                if (result.TryGetValue("review_note", out object noteValue) &&
                    noteValue is string note && note.Length > 0)
                    message += " " + note;
                UpdateStatus(message, false, false);
                // Progress completes with created out of created + skipped, so 8 created and 2
                // skipped shows 8 of 10.
                VeltavexTheme.CompleteWindowProgress(this, message, created, created + skipped);
                // When run natively, a dialog shows the summary and the window closes; the WebView
                // host keeps its window open and reads LastOperationSucceeded.
                if (!FromWebViewStudio)
                {
                    TaskDialog.Show("Room Shapes", message);
                    Close();
                }
                // The view change is requested after a native close too, and its errors are
                // ignored.
                if (OpenReviewView && result.TryGetValue("view", out object viewValue))
                {
                    View3D view = viewValue as View3D;
                    if (view != null)
                    {
                        try { UiDoc?.RequestViewChange(view); }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Validates the inputs and resolves the rooms, returning null on either failure. It then
        /// runs DirectShape mode or family mode and returns "success", "created", "skipped", "view"
        /// and "review_note". Any room failure, changed source or cancellation throws, so the
        /// caller never receives a partial result.
        /// </summary>
        private Dictionary<string, object> CreateShapesInternal()
        {
            UpdateStatus("Starting shape creation process...", false, false);
            if (progress_bar != null)
            {
                progress_bar.Value = 0;
                progress_bar.UpdateLayout();
            }

            bool directMode = string.Equals(CreationMode, "direct_shape", StringComparison.OrdinalIgnoreCase);

            // Receives the nullable void, generic and mass checkbox states; its result is what
            // later chooses the element type descriptor.
            bool createVoid = RoomTo3DRules.ValidateCreationOptions(
                cb_create_void?.IsChecked,
                rb_element_generic?.IsChecked,
                rb_element_mass?.IsChecked);

            string rftPath = tb_rft_path?.Text ?? string.Empty;
            if (!directMode)
            {
                // Family mode needs an existing file whose name ends in ".rft", ignoring case. The
                // dialog is shown only outside the WebView host, and dialog errors are ignored.
                if (string.IsNullOrWhiteSpace(rftPath) ||
                    !System.IO.File.Exists(rftPath) ||
                    !rftPath.EndsWith(".rft", StringComparison.OrdinalIgnoreCase))
                {
                    if (!FromWebViewStudio)
                    {
                        try
                        {
                            TaskDialog.Show("Validation Error", "A valid Revit Family Template file (.rft) must be selected. Please browse for one.");
                        }
                        catch
                        {
                        }
                    }
                    UpdateStatus("Error: RFT file path is invalid or file not found. Please select a valid .rft file.", true, false);
                    return null;
                }
            }

            string familyNamePrefixStr = (tb_family_prefix?.Text ?? string.Empty).Trim();
            // An empty prefix is rejected in both modes. Dialog errors are ignored and the run
            // returns null.
            if (string.IsNullOrEmpty(familyNamePrefixStr))
            {
                try
                {
                    TaskDialog.Show("Validation Error", "The 'Family Name Prefix' cannot be empty. Please provide a prefix.");
                }
                catch
                {
                }

                UpdateStatus("Error: Family Name Prefix is empty.", true, false);
                return null;
            }

            var elementTypeInfo = GetElementTypeInfo(createVoid);
            UpdateStatus(
                directMode
                    ? $"Inputs validated. Mode: DirectShape, Prefix: '{familyNamePrefixStr}', Element Type: '{elementTypeInfo["category_name"]}'"
                    : $"Inputs validated. RFT: '{System.IO.Path.GetFileName(rftPath)}', Prefix: '{familyNamePrefixStr}', Element Type: '{elementTypeInfo["category_name"]}'",
                false,
                true);

            var roomsToProcess = GetSelectedRooms();
            if (roomsToProcess.Count == 0)
            {
                return null;
            }

            // The loops below index the contexts in step with roomsToProcess, so the contexts must
            // keep the same count and order.
            var roomContexts = RoomTo3DService.PrepareContexts(Doc, roomsToProcess);
            // The result is discarded; if offset parsing throws, it does so here, before any shape
            // is created.
            GetOffsetsFromUi();
            bool overwriteConfirmedAll = OverwriteExistingConfirmed;
            // The identity object carries the planned fingerprints, the existing owned-shape index
            // and the pending ownership records used across the whole run.
            var identity = new RoomShapeIdentity(Doc, overwriteConfirmedAll);
            // DirectShape mode uses the literal "direct_shape" as its template hash; family mode
            // hashes the RFT path.
            string templateHash = directMode ? "direct_shape" : RoomShapeIdentity.TemplateDigest(rftPath);
            var placedForColors = new List<(ElementId elementId, string department)>();
            var colorRecords = new List<Dictionary<string, object>>();

            if (directMode)
            {
                // The DirectShape category comes from the descriptor, falling back to generic
                // models.
                BuiltInCategory builtinCat = elementTypeInfo.TryGetValue("builtin_category", out object catObj) && catObj is BuiltInCategory bc
                    ? bc
                    : BuiltInCategory.OST_GenericModel;

                int dsCreated = 0, dsSkipped = 0, dsFailed = 0;
                double shortDsTol = Doc.Application?.ShortCurveTolerance ?? 0.0026;

                // Maps each trimmed, converted DirectShape name to every shape that carries it, so
                // an overwrite can delete all of them.
                var existingDsMap = new Dictionary<string, List<DirectShape>>(StringComparer.Ordinal);
                using (var collector = new FilteredElementCollector(Doc).OfClass(typeof(DirectShape)))
                {
                    foreach (Element el in collector)
                    {
                        if (el is DirectShape ds)
                        {
                            var dsName = TurkishText.ToUnicode(ds.Name ?? string.Empty).Trim();
                            if (!string.IsNullOrEmpty(dsName))
                            {
                                if (!existingDsMap.TryGetValue(dsName, out var list))
                                {
                                    list = new List<DirectShape>();
                                    existingDsMap[dsName] = list;
                                }
                                list.Add(ds);
                            }
                        }
                    }
                }

                // Every DirectShape is created in one checked transaction. If any room had no
                // boundary, the code throws after the loop, so the batch is not kept partially.
                Transactions.ExecuteChecked(Doc, "RoomTo3D — DirectShape Hacim Oluştur", () =>
                {
                    // The bottom offset is used only to lift a boundary solid; the extrusion path
                    // gets its extent from CalculateExtrusionParams.
                    double heightOffsetFt = GetOffsetsFromUi().bottomOffset;

                    for (int idx = 0; idx < roomsToProcess.Count; idx++)
                    {
                        CheckCancelled();
                        var room = roomsToProcess[idx];
                        var rContext = roomContexts[idx];
                        var roomData = RoomTo3DService.ReadExtendedRoomData(Doc, room);

                        string dsName = RoomTo3DRules.BuildGeneratedRoomFamilyName(
                            familyNamePrefixStr,
                            roomData["number"],
                            Ids.Text(room.Id),
                            idx);

                        // An occupied name is skipped unless overwrite was confirmed, in which
                        // case every shape with that name is deleted before the new one is made.
                        bool dsOccupied = existingDsMap.TryGetValue(dsName, out var existingDsList) && existingDsList.Count > 0;
                        if (dsOccupied)
                        {
                            if (!overwriteConfirmedAll)
                            {
                                dsSkipped++;
                                continue;
                            }
                            foreach (DirectShape old in existingDsList)
                                Doc.Delete(old.Id);
                        }

                        Solid solid = null;
                        if (UseBoundarySolidHeight)
                        {
                            var (boundarySolid, _, _) = RoomTo3DService.ExtractRoomBoundarySolid(Doc, room);
                            if (boundarySolid != null)
                            {
                                // The solid is shifted only when the offset exceeds 1e-6 ft: an
                                // offset of 0.5 ft raises it by 0.5 ft, and the unshifted original
                                // is disposed.
                                if (Math.Abs(heightOffsetFt) > 1e-6)
                                {
                                    using (var shiftTrf = Transform.CreateTranslation(new XYZ(0, 0, heightOffsetFt)))
                                    {
                                        solid = SolidUtils.CreateTransformed(boundarySolid, shiftTrf);
                                        boundarySolid.Dispose();
                                    }
                                }
                                else
                                {
                                    solid = boundarySolid;
                                }
                            }
                        }

                        // Fallback extrusion: the profile is moved near the origin and extruded by
                        // the height, then moved back by the returned X and Y offsets and up to
                        // the bottom Z.
                        if (solid == null)
                        {
                            var curveLoops = RoomTo3DService.GetRoomBoundaryCurves(room, shortDsTol);
                            if (curveLoops == null || curveLoops.Count == 0)
                            {
                                dsFailed++;
                                continue;
                            }
                            _ownedProfiles.AddRange(curveLoops);

                            var (bottomZ, heightFt) = CalculateExtrusionParams(room);
                            var (translatedLoops, (dcX, dcY, _)) = RoomTo3DService.TranslateProfile(curveLoops);
                            _ownedProfiles.AddRange(translatedLoops);
                            using (var originSolid = RoomTo3DService.SolidGeometry(translatedLoops, heightFt))
                            using (var shiftTrf = Transform.CreateTranslation(new XYZ(dcX, dcY, bottomZ)))
                            {
                                solid = SolidUtils.CreateTransformed(originSolid, shiftTrf);
                            }
                        }

                        // The solid is disposed once SetShape has received it, and the shape takes
                        // the generated name.
                        var ds = DirectShape.CreateElement(Doc, new ElementId(builtinCat));
                        ds.SetShape(new GeometryObject[] { solid });
                        solid.Dispose();
                        ds.Name = dsName;
                        RoomTo3DService.ApplyRoomContext(Doc, ds, rContext);

                        // Values are joined in the order number, name, department, level, area,
                        // volume, giving for example "RoomTo3D: 101 | Office | Admin". The
                        // "RoomTo3D:" marker is what SelectShapes_Click searches for. An empty
                        // department is left out.
                        var paramValues = new List<string>();
                        if (CopyParamNumber) paramValues.Add(roomData["number"]);
                        if (CopyParamName) paramValues.Add(roomData["name"]);
                        if (CopyParamDepartment && !string.IsNullOrEmpty(roomData["department"])) paramValues.Add(roomData["department"]);
                        if (CopyParamLevel && roomData.TryGetValue("level", out string ltVal)) paramValues.Add(ltVal);
                        if (CopyParamArea && roomData.TryGetValue("area", out string aVal)) paramValues.Add(aVal);
                        if (CopyParamVolume && roomData.TryGetValue("volume", out string vVal)) paramValues.Add(vVal);

                        var commentsParam = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        if (commentsParam != null && !commentsParam.IsReadOnly)
                            commentsParam.Set("RoomTo3D: " + string.Join(" | ", paramValues));

                        var markParam = ds.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                        // Mark receives the room number only when the number is being copied.
                        if (markParam != null && !markParam.IsReadOnly && CopyParamNumber)
                            markParam.Set(roomData["number"]);

                        placedForColors.Add((ds.Id, roomData["department"]));
                        colorRecords.Add(new Dictionary<string, object>(StringComparer.Ordinal) { ["department"] = roomData["department"] });

                        dsCreated++;
                        // Progress is (idx + 1) * 90 / count: three rooms report 30, 60 and 90.
                        StudioProgress?.Invoke((int)(((idx + 1) * 90.0) / Math.Max(1, roomsToProcess.Count)), 100, "DirectShape hacimleri oluşturuluyor");
                    }

                    if (dsFailed > 0)
                        throw new InvalidOperationException($"{dsFailed} oda için DirectShape hacmi üretilemedi.");
                });

                View3D dsReviewView = null;
                // The view and colours are handled only when something was created. Unlike family
                // mode, a null view here skips the colours without failing the run.
                if (dsCreated > 0 && AutoCreate3DView)
                {
                    dsReviewView = Create3DViewWithRoomShapes(elementTypeInfo, roomContexts);
                    if (dsReviewView != null && ApplyViewColors)
                        RoomTo3DService.ApplyDepartmentViewColorOverrides(Doc, dsReviewView, placedForColors, colorRecords);
                }

                return new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["success"] = true,
                    ["created"] = dsCreated,
                    ["skipped"] = dsSkipped,
                    ["view"] = dsReviewView,
                    ["review_note"] = "DirectShape modu ile hacimler üretildi."
                };
            }

            // Prepare and inspect every request before the first geometry commit.
            var preparedRequests = new List<(RoomShapeRequest request, string plan)>();
            // Each request is inspected against the owned-shape index before any family is
            // created. A "review" plan without overwrite confirmation aborts the whole run. The
            // plan is stored at the same index as its room for the creation loop.
            for (int index = 0; index < roomsToProcess.Count; index++)
            {
                CheckCancelled();
                var room = roomsToProcess[index];
                var roomContext = roomContexts[index];
                var request = BuildRoomShapeRequest(room, roomContext, templateHash);
                var (plan, reason) = identity.Inspect(request);
                if (plan == "review" && !overwriteConfirmedAll)
                    throw new ArgumentException($"Room {Ids.Text(room.Id)} requires review: {reason}. No additional geometry was created.");
                preparedRequests.Add((request, plan));
            }

            int roomsCount = roomsToProcess.Count;
            UpdateStatus($"Found {roomsCount} rooms to process.", false, true);
            // Preparation fills the progress bar to 70: four rooms step by 17.5, giving 17.5, 35,
            // 52.5 and 70.
            double stepSize = roomsCount > 0 ? 70.0 / roomsCount : 0;

            int createdInstancesCount = 0;
            int skippedExistingFamilyCount = 0;
            int failedProcessingCount = 0;
            var familySymbolsToPlace = new List<PendingPlacementData>();

            var shortTol = Doc.Application?.ShortCurveTolerance ?? 0.0026;
            var existingFamilyNames = CollectExistingFamilyNames();

            for (int i = 0; i < roomsCount; i++)
            {
                var room = roomsToProcess[i];

                try
                {
                    double progressValue = (i + 1) * stepSize;
                    if (progress_bar != null)
                    {
                        progress_bar.Value = progressValue;
                        progress_bar.UpdateLayout();
                    }

                    if (progress_text != null)
                    {
                        progress_text.Text = $"{progressValue:F0}%";
                    }

                    StudioProgress?.Invoke((int)progressValue, 100, "Oda aileleri oluşturuluyor");
                    CheckCancelled();

                    var roomData = RoomTo3DService.ReadRoomData(room);
                    string roomName = roomData["name"];
                    string roomNumber = roomData["number"];
                    string roomIdentity = $"Room {roomName} (Num: {roomNumber}, ID: {Ids.Text(room.Id)})";

                    UpdateStatus($"Processing Room {i + 1}/{roomsCount}: {roomIdentity}", false, true);

                    // The context is checked again here because it may have changed since
                    // PrepareContexts ran.
                    Room3DModelContext roomContext = roomContexts[i];
                    RoomTo3DService.RequireCreationContext(Doc, roomContext);

                    // The identity was inspected before the first mutating commit.
                    // Reuse that request/decision.
                    var prepared = preparedRequests[i];
                    var request = prepared.request;
                    string plan = prepared.plan;
                    // The fingerprint is recomputed and compared with the value planned under
                    // (UniqueId, Prefix). A room edited since inspection throws here; that is
                    // counted as a failed room, and the failure count then fails the run.
                    if (RoomShapeIdentity.SourceFingerprint(request) !=
                        identity.Planned[(request.Room.UniqueId, request.Prefix)])
                        throw new ArgumentException("Room shape source changed after preparation; refresh before loading a family.");
                    // An unchanged owned shape is skipped unless overwrite was confirmed.
                    if (plan == "existing" && !overwriteConfirmedAll)
                    {
                        UpdateStatus("Owned room shape for this room and prefix is unchanged; skipped.", false, true);
                        skippedExistingFamilyCount++;
                        continue;
                    }

                    // The prefix keeps only letters, digits and '_'. Other characters in the room
                    // number become '_' and outer underscores are trimmed; an empty number becomes
                    // "Room_{i+1}". Each part is cut to 40 characters, so prefix "RS-" and number
                    // "A.01" give "RSA_01_" followed by the id text.
                    var sanitizedPrefix = new string((familyNamePrefixStr ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
                    var sanitizedRoomNumber = new string((roomNumber ?? string.Empty).Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
                    if (string.IsNullOrEmpty(sanitizedRoomNumber)) sanitizedRoomNumber = $"Room_{i + 1}";
                    // A prefix with no allowed character throws, and that room counts as failed.
                    if (string.IsNullOrEmpty(sanitizedPrefix)) throw new ArgumentException("Family prefix must contain letters, digits or underscores");
                    var prefixPart = sanitizedPrefix.Length > 40 ? sanitizedPrefix.Substring(0, 40) : sanitizedPrefix;
                    var roomPart = sanitizedRoomNumber.Length > 40 ? sanitizedRoomNumber.Substring(0, 40) : sanitizedRoomNumber;
                    string familyNameStr = prefixPart + roomPart + "_" + Ids.Text(room.Id);

                    // The names collected at the start plus those added during this loop are
                    // checked, so two rooms that map to one name in a single run collide, and the
                    // second is skipped unless overwrite is confirmed.
                    bool occupied = existingFamilyNames.Contains(familyNameStr);
                    if (occupied && !overwriteConfirmedAll)
                    {
                        UpdateStatus($"Family '{familyNameStr}' already exists; skipped to avoid duplicate or stale room geometry. Use a different prefix for a new revision.", false, true);
                        skippedExistingFamilyCount++;
                        continue;
                    }
                    if (occupied && overwriteConfirmedAll)
                        UpdateStatus($"Overwriting existing room shape '{familyNameStr}' after explicit user confirmation.", false, true);

                    // A room without usable boundary loops is counted as failed, which later fails
                    // the whole run.
                    var curveLoops = RoomTo3DService.GetRoomBoundaryCurves(room, shortTol);
                    if (curveLoops == null || curveLoops.Count == 0)
                    {
                        UpdateStatus($"No valid boundary found for room {roomIdentity}. Skipping.", true, true);
                        failedProcessingCount++;
                        continue;
                    }
                    _ownedProfiles.AddRange(curveLoops);

                    // The height goes into the family geometry; the bottom becomes the instance
                    // offset from the host level.
                    var (bottomOffset, heightForExtrusion) = CalculateExtrusionParams(room);
                    var (loadedFamilySymbol, profileOffsets) = CreateAndLoadSolidFamily(
                        familyNameStr,
                        curveLoops,
                        heightForExtrusion,
                        rftPath,
                        roomData,
                        elementTypeInfo);

                    // The name is recorded at once so later rooms in this run see it as occupied.
                    existingFamilyNames.Add(familyNameStr);
                    var origLoc = (room.Location as LocationPoint)?.Point;
                    var levelId = room.LevelId;
                    if (origLoc != null && levelId != null && levelId != ElementId.InvalidElementId)
                    {
                        var hostLevel = Doc.GetElement(levelId) as Level;
                        if (hostLevel == null)
                            throw new ArgumentException("Room level is no longer available");
                        // The instance offset is the bottom minus the level elevation: a bottom of
                        // 12.5 ft on a level at 10 ft gives 2.5 ft.
                        double instanceOffsetFt = bottomOffset - hostLevel.ProjectElevation;

                        // Owned shapes recorded for this room and raw prefix are listed for
                        // deletion only when overwrite was confirmed.
                        var replacementUids = overwriteConfirmedAll
                            && identity.Index.TryGetValue((room.UniqueId, familyNamePrefixStr), out var currentReplacements)
                            ? currentReplacements.ToList() : new List<string>();
                        familySymbolsToPlace.Add(new PendingPlacementData
                        {
                            Symbol = loadedFamilySymbol,
                            Location = RoomTo3DService.PlacementLocation((profileOffsets.Item1, profileOffsets.Item2), hostLevel.ProjectElevation, instanceOffsetFt),
                            Offset = instanceOffsetFt,
                            LevelId = levelId,
                            RoomIdentity = roomIdentity,
                            Context = roomContext,
                            ShapeRequest = request,
                            RoomData = roomData,
                            ElementTypeInfo = elementTypeInfo,
                            OverwrittenFamilyName = overwriteConfirmedAll && (occupied || plan == "existing" || plan == "review") ? familyNameStr : null,
                            OverwrittenUids = replacementUids
                        });
                    }
                    else
                    {
                        UpdateStatus($"Room {roomIdentity} has invalid location or level. Skipping placement.", true, true);
                        failedProcessingCount++;
                    }
                }
                catch (RoomShapeCancelled) { throw; }
                catch (Exception ex)
                {
                    UpdateStatus($"Error processing room {i + 1}: {ex.Message}. Skipping.", true, true);
                    failedProcessingCount++;
                }
            }

            // Any preparation failure stops the run before placement, so the atomic operation
            // discards the families already loaded.
            if (failedProcessingCount > 0)
                throw new InvalidOperationException($"{failedProcessingCount} room(s) failed preparation; the entire operation was rolled back");
            CheckCancelled();

            if (familySymbolsToPlace.Count > 0)
            {
                UpdateStatus($"Placing {familySymbolsToPlace.Count} family instances...", false, true);
                // Placement fills the bar from 70 to 100 in steps of 30 divided by the number of
                // placements.
                double placementStepSize = 30.0 / familySymbolsToPlace.Count;

                Transactions.ExecuteChecked(Doc, "Room Shape Creator - Place Room Shape Instances", () =>
                {
                    Dictionary<string, List<ElementId>> existingFamilyInstanceIdsByFamily = null;
                    // The index of instances by family name is built only when some placement
                    // overwrites a family name, which avoids a full instance scan otherwise.
                    if (familySymbolsToPlace.Any(p => !string.IsNullOrEmpty(p.OverwrittenFamilyName)))
                    {
                        existingFamilyInstanceIdsByFamily = new Dictionary<string, List<ElementId>>(StringComparer.Ordinal);
                        using (var familyInstanceCollector = new FilteredElementCollector(Doc).OfClass(typeof(FamilyInstance)))
                        {
                            foreach (Element candidate in familyInstanceCollector)
                            {
                                if (candidate is FamilyInstance instance && instance.Id != null)
                                {
                                    string familyName = instance.Symbol?.Family?.Name;
                                    if (string.IsNullOrEmpty(familyName))
                                        continue;

                                    if (!existingFamilyInstanceIdsByFamily.TryGetValue(familyName, out var ids))
                                    {
                                        ids = new List<ElementId>();
                                        existingFamilyInstanceIdsByFamily[familyName] = ids;
                                    }

                                    ids.Add(instance.Id);
                                }
                            }
                        }
                    }

                    for (int i = 0; i < familySymbolsToPlace.Count; i++)
                    {
                        var placementData = familySymbolsToPlace[i];

                        try
                        {
                            CheckCancelled();
                            RoomTo3DService.RequireCreationContext(Doc, placementData.Context);
                            // The source is checked a second time just before placement so that an
                            // edit made during family creation is caught.
                            if (RoomShapeIdentity.SourceFingerprint(placementData.ShapeRequest) !=
                                identity.Planned[(placementData.ShapeRequest.Room.UniqueId, placementData.ShapeRequest.Prefix)])
                                throw new ArgumentException("Room shape source changed before placement; the operation must be retried.");
                            var familySymbol = placementData.Symbol;
                            var location = placementData.Location;
                            var levelId = placementData.LevelId;
                            var roomIdentity = placementData.RoomIdentity;

                            // An inactive symbol must be activated before Revit can place an
                            // instance of it.
                            if (!familySymbol.IsActive) familySymbol.Activate();

                            if (!string.IsNullOrEmpty(placementData.OverwrittenFamilyName) || placementData.OverwrittenUids.Count > 0)
                            {
                                try
                                {
                                    // Numeric ids that have already been deleted are tracked so
                                    // that an element listed both by UniqueId and under the family
                                    // name is not deleted twice. The family entry is then removed
                                    // so a later placement does not revisit it.
                                    var removed = new HashSet<long>();
                                    foreach (var replacementUid in placementData.OverwrittenUids)
                                    {
                                        var replacement = Doc.GetElement(replacementUid);
                                        if (replacement != null && replacement.Id != null)
                                        {
                                            long replacementId = Ids.Value(replacement.Id);
                                            Doc.Delete(replacement.Id);
                                            removed.Add(replacementId);
                                        }
                                    }

                                    if (!string.IsNullOrEmpty(placementData.OverwrittenFamilyName) &&
                                        existingFamilyInstanceIdsByFamily != null &&
                                        existingFamilyInstanceIdsByFamily.TryGetValue(placementData.OverwrittenFamilyName, out var oldIds))
                                    {
                                        foreach (var oldId in oldIds)
                                        {
                                            long oldElementId = Ids.Value(oldId);
                                            if (!removed.Contains(oldElementId) && Doc.GetElement(oldId) != null)
                                            {
                                                Doc.Delete(oldId);
                                                removed.Add(oldElementId);
                                            }
                                        }
                                        existingFamilyInstanceIdsByFamily.Remove(placementData.OverwrittenFamilyName);
                                    }
                                }
                                catch (Exception cleanupEx)
                                {
                                    // Wraps any deletion error so the run fails with a clear
                                    // message instead of placing a duplicate next to old shapes.
                                    throw new InvalidOperationException(
                                        "Could not replace the confirmed existing room shapes.",
                                        cleanupEx);
                                }
                            }

                            var hostLevel = Doc.GetElement(levelId) as Level;
                            if (hostLevel == null)
                                throw new ArgumentException("Room level is no longer available");

                            // The instance is placed non-structurally on the host level, then
                            // given the room context and aligned to the stored offset.
                            var instance = Doc.Create.NewFamilyInstance(location, familySymbol, hostLevel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            RoomTo3DService.ApplyRoomContext(Doc, instance, placementData.Context);
                            RoomTo3DService.AlignInstance(instance, hostLevel, placementData.Offset, Doc);

                            if (instance != null)
                            {
                                if (placementData.RoomData != null)
                                {
                                    // Copies the chosen room values onto the instance and records
                                    // its department for the later colour overrides.
                                    RoomTo3DService.WriteRoomData(instance, placementData.RoomData, CopyParamName, CopyParamNumber, CopyParamDepartment, CopyParamLevel, CopyParamArea, CopyParamVolume);
                                    string deptVal = placementData.RoomData.TryGetValue("department", out string dVal) ? dVal : string.Empty;
                                    placedForColors.Add((instance.Id, deptVal));
                                    colorRecords.Add(new Dictionary<string, object>(StringComparer.Ordinal) { ["department"] = deptVal });
                                }
                                // Ownership is only queued here; FinalizePending writes it after
                                // every placement has succeeded.
                                identity.Remember(placementData.ShapeRequest, instance);
                                double stepProgressValue = 70.0 + ((i + 1) * placementStepSize);
                                if (progress_bar != null)
                                {
                                    progress_bar.Value = stepProgressValue;
                                    progress_bar.UpdateLayout();
                                }

                                if (progress_text != null)
                                {
                                    progress_text.Text = $"{stepProgressValue:F0}%";
                                }
                                StudioProgress?.Invoke((int)stepProgressValue, 100, "Oda hacimleri yerleştiriliyor");
                                CheckCancelled();

                                UpdateStatus($"Instance placed successfully for {roomIdentity}.", false, true);
                                createdInstancesCount++;
                            }
                            else
                            {
                                UpdateStatus($"Failed to place family instance for {roomIdentity}.", true, true);
                                failedProcessingCount++;
                            }
                        }
                        catch (RoomShapeCancelled) { throw; }
                        catch
                        {
                            // Any placement error counts as a failure; after the loop a non-zero
                            // count throws, so no partial placement is kept.
                            failedProcessingCount++;
                        }
                    }

                    if (failedProcessingCount > 0)
                        throw new InvalidOperationException($"{failedProcessingCount} room shape placement(s) failed");

                    CheckCancelled();
                });
            }
            else
            {
                // This happens when every room was skipped; nothing is placed and the run still
                // returns success.
                UpdateStatus("No family symbols ready for placement.", true, true);
            }

            if (progress_bar != null)
            {
                progress_bar.Value = 100;
                progress_bar.UpdateLayout();
            }
            if (progress_text != null)
            {
                progress_text.Text = "100%";
            }

            View3D reviewView = null;
            string reviewNote = string.Empty;
            // The review view and its colours are produced only when instances were created and
            // the option is on. In family mode a null view throws.
            if (createdInstancesCount > 0 && AutoCreate3DView)
            {
                UpdateStatus("Creating 3D view for room shapes...", false, true);
                reviewView = Create3DViewWithRoomShapes(elementTypeInfo, roomContexts);
                // The number of distinct room phases chooses the note appended to the final
                // message.
                int phaseCount = roomContexts.Select(c => c.PhaseId).Distinct().Count();
                reviewNote = phaseCount == 1
                    ? "Review view uses the room phase; review design-option visibility separately."
                    : "Multiple room phases: review each phase separately; the review view does not show every room context.";
                if (reviewView != null)
                {
                    if (ApplyViewColors && placedForColors.Count > 0)
                    {
                        RoomTo3DService.ApplyDepartmentViewColorOverrides(Doc, reviewView, placedForColors, colorRecords);
                    }
                    UpdateStatus($"3D view '3d_RoomShapes' created/updated successfully for {elementTypeInfo["category_name"]}.", false, true);
                }
                else
                    throw new InvalidOperationException("Could not create/update the room-shape review view");
            }

            CheckCancelled();
            // Ownership is recorded in its own checked transaction, with VerifyPending passed
            // alongside FinalizePending. It runs only when placements queued records, and
            // cancellation is checked on both sides.
            if (identity.Pending.Count > 0)
                Transactions.ExecuteChecked(Doc, "Record Room Shape Ownership",
                    identity.FinalizePending, identity.VerifyPending);
            CheckCancelled();

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["success"] = true,
                ["created"] = createdInstancesCount,
                ["skipped"] = skippedExistingFamilyCount,
                ["view"] = reviewView,
                ["review_note"] = reviewNote
            };
        }

        /// <summary>
        /// Holds everything gathered for one room during preparation so the placement transaction
        /// needs nothing from the UI. Its properties are init-only, fixed once the preparation loop
        /// adds the item.
        /// </summary>
        private sealed class PendingPlacementData
        {
            public FamilySymbol Symbol { get; init; }
            public XYZ Location { get; init; }
            public double Offset { get; init; }
            /// <summary>
            /// Defaults to an invalid id; the preparation loop always sets a valid level before
            /// adding an item.
            /// </summary>
            public ElementId LevelId { get; init; } = ElementId.InvalidElementId;
            public string RoomIdentity { get; init; } = string.Empty;
            public Room3DModelContext Context { get; init; }
            public RoomShapeRequest ShapeRequest { get; init; }
            public Dictionary<string, string> RoomData { get; init; }
            public Dictionary<string, object> ElementTypeInfo { get; init; } = new Dictionary<string, object>(StringComparer.Ordinal);
            public string OverwrittenFamilyName { get; init; }
            /// <summary>
            /// Defaults to an empty list so the Count test during placement works when nothing is
            /// being replaced.
            /// </summary>
            public List<string> OverwrittenUids { get; init; } = new List<string>();
        }
    }
}
