/*
 * Implements IStudioHost on top of a live Revit session: it reads model telemetry and naming
 * context, runs catalog tools, and selects elements in the active document. Every Revit read goes
 * through InvokeInRevit, which runs the work directly when ExternalEventRunner.IsInApiContext is
 * true and otherwise either returns a cached result or hands the work to ExternalEventRunner.Run.
 * The cache fields are filled only by reads made inside the API context, so out-of-context callers
 * see the last in-context snapshot or fixed defaults. ExecuteTool resolves a catalog tool, may
 * splice the current Revit selection into its JSON argument, dispatches to an engine by id, and
 * saves the report files.
 */
using System.Globalization;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Veltavex.Core;
using Veltavex.Revit.Engines;
namespace Veltavex.Revit;
public sealed class RevitStudioHost : IStudioHost
{
    /// <summary>
    /// Every Revit read and write goes through this application object; it is also what
    /// IsInApiContext, Run and Post receive.
    /// </summary>
    private readonly UIApplication uiApp;
    /// <summary>
    /// Optional dispatcher that SelectElement uses outside the API context; when it is null,
    /// SelectElement falls back to ExternalEventRunner.Post.
    /// </summary>
    private readonly Action<Action>? runOnRevitThread;
    /// <summary>
    /// Null until ReadTelemetry or RefreshCache runs inside the API context; until then the
    /// out-of-context fallback builds a minimal summary instead.
    /// </summary>
    private ModelTelemetrySummary? _cachedTelemetry;
    private Veltavex.Core.ToolModelContext? _cachedModelContext;
    private string _cachedModelName = "Aktif Revit Projesi";
    private string _cachedRevitVersion = "2026";
    public RevitStudioHost(UIApplication uiApp, Action<Action>? runOnRevitThread = null)
    {
        this.uiApp          = uiApp;
        this.runOnRevitThread = runOnRevitThread;
        // Outside the API context RefreshCache returns at once, so the caches keep their defaults
        // until a later in-context read fills them.
        RefreshCache();
    }
    public string ModelName
    {
        get
        {
            // Rev mobilde panel açılışı event handler içinde gelebiliyor.
            // Bu durumda mevcut API context içinden doğrudan projeyi oku.
            if (Shared.Revit.ExternalEventRunner.IsInApiContext(uiApp))
            {
                var live = uiApp.ActiveUIDocument?.Document?.Title;
                // A null or blank document title resets the cache to the default name, so a closed
                // project does not leave the previous title cached.
                _cachedModelName = string.IsNullOrWhiteSpace(live) ? "Aktif Revit Projesi" : live!;
            }
            return _cachedModelName;
        }
    }
    public string RevitVersion
    {
        get
        {
            // Falls back from the document's application version to the UI application's version,
            // and keeps the cached value when both are null.
            if (Shared.Revit.ExternalEventRunner.IsInApiContext(uiApp))
                _cachedRevitVersion = uiApp.ActiveUIDocument?.Document?.Application?.VersionNumber
                    ?? uiApp.Application?.VersionNumber
                    ?? _cachedRevitVersion;
            return _cachedRevitVersion;
        }
    }
    public bool IsPreview => false;
    /// <summary>Cache'i Revit Document durumuna göre yeniler. Yalnızca API context içinde çalışır.</summary>
    public void RefreshCache()
    {
        // Out of context there is nothing to read safely, so the cache is left as it is.
        if (!Shared.Revit.ExternalEventRunner.IsInApiContext(uiApp)) return;
        // RevitVersion + ModelName cache'le
        _ = ModelName;
        _ = RevitVersion;
        _cachedTelemetry   = ReadTelemetryCore();
        _cachedModelContext = ReadModelContextCore();
    }
    /// <summary>
    /// When the caller is in the API context, func runs directly; otherwise a supplied fallback is
    /// returned without touching Revit, and only when there is no fallback is func passed to
    /// ExternalEventRunner.Run.
    /// </summary>
    private T InvokeInRevit<T>(Func<T> func, Func<T>? outOfContextFallback = null)
    {
        if (Shared.Revit.ExternalEventRunner.IsInApiContext(uiApp))
        {
            return func();
        }
        if (outOfContextFallback != null)
        {
            return outOfContextFallback();
        }
        return Shared.Revit.ExternalEventRunner.Run(uiApp, _ => func());
    }
    /// <summary>
    /// Inside the API context the live summary also replaces the cache; outside it the cached
    /// summary is returned, or a minimal one with the cached name and version and a health score of
    /// 0.
    /// </summary>
    public ModelTelemetrySummary ReadTelemetry()
    {
        return InvokeInRevit(() =>
        {
            var live = ReadTelemetryCore();
            _cachedTelemetry = live;
            return live;
        }, () =>
        {
            // API context dışında cache'den dön, yoksa minimal telemetri
            return _cachedTelemetry ?? new ModelTelemetrySummary
            {
                modelName    = _cachedModelName,
                revitVersion = _cachedRevitVersion,
                isPreview    = false,
                healthScore  = 0
            };
        });
    }
    /// <summary>
    /// Same pattern as ReadTelemetry: live reads refresh the cache, and outside the context the
    /// cache or an empty ToolModelContext is returned.
    /// </summary>
    public ToolModelContext ReadModelContext()
    {
        return InvokeInRevit(() =>
        {
            var live = ReadModelContextCore();
            _cachedModelContext = live;
            return live;
        }, () =>
        {
            return _cachedModelContext ?? new ToolModelContext();
        });
    }
    /// <summary>
    /// Passes no fallback, so a call from outside the API context always goes through
    /// ExternalEventRunner.Run and never returns a cached report.
    /// </summary>
    public ToolExecutionReport ExecuteTool(string toolId, string? argument = null)
    {
        return InvokeInRevit(() => ExecuteToolCore(toolId, argument), null);
    }
    public void SelectElement(long elementId)
    {
        // Non-positive ids are dropped before any Revit work is scheduled.
        if (elementId <= 0L)
        {
            return;
        }
        Action selectCore = delegate
        {
            // The checks run in order: an open document, an id CreateId can build, and an element
            // that still exists; each failure returns silently, and the catch also swallows any
            // exception from selecting or showing the element.
            var doc = uiApp.ActiveUIDocument;
            if (doc?.Document == null) return;
            try
            {
                var id = CreateId(elementId);
                if (id == ElementId.InvalidElementId) return;
                if (doc.Document.GetElement(id) == null) return;
                doc.Selection.SetElementIds(new List<ElementId> { id });
                doc.ShowElements(id);
            }
            catch { }
        };
        // Inside the API context the selection is applied right away; otherwise the injected
        // dispatcher is preferred over Post.
        if (Shared.Revit.ExternalEventRunner.IsInApiContext(uiApp))
        {
            selectCore();
            return;
        }
        if (runOnRevitThread != null)
        {
            runOnRevitThread(selectCore);
        }
        else
        {
            Shared.Revit.ExternalEventRunner.Post(uiApp, _ => selectCore(), null);
        }
    }
    private ModelTelemetrySummary ReadTelemetryCore()
    {
        // Without an active document the summary carries a placeholder name, the default version
        // and a health score of 0, and all counts keep their defaults.
        var doc = uiApp.ActiveUIDocument?.Document;
        if (doc == null)
        {
            return new ModelTelemetrySummary { modelName = "Aktif Revit projesi yok", revitVersion = "2026", isPreview = false, healthScore = 0 };
        }
        int roomCount = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().GetElementCount();
        int areaCount = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Areas).WhereElementIsNotElementType().GetElementCount();
        int wallCount = new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().GetElementCount();
        int sheetCount = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).WhereElementIsNotElementType().GetElementCount();
        // Counts only non-template views and leaves out sheets, which sheetCount already covers.
        int viewCount = new FilteredElementCollector(doc).OfClass(typeof(View)).WhereElementIsNotElementType().Cast<View>().Count(v => !v.IsTemplate && v.ViewType != ViewType.DrawingSheet);
        // Counts link instances without the element-type filter that the other collectors apply.
        int linkCount = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).GetElementCount();
        int warningCount = 0;
        // A failing GetWarnings call is treated as zero warnings, so telemetry is still returned.
        try { warningCount = doc.GetWarnings()?.Count ?? 0; } catch { warningCount = 0; }
        // Only CAD imports that are not linked count here; they feed the health penalty but are
        // not stored in the summary.
        int importCount = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().Count(i => !i.IsLinked);
        // Warnings cost one point per 8, capped at 35; unlinked imports cost 5 each, capped at 25.
        // Example: 80 warnings and 3 imports give 10 + 15 = 25.
        int penalty = Math.Min(35, warningCount / 8) + Math.Min(25, importCount * 5);
        // Example: the 25-point penalty above gives a score of 75; with 400 warnings and 10
        // imports both caps apply, 35 + 25 = 60, and the score is 40.
        int score = Math.Max(32, Math.Min(100, 100 - penalty));
        return new ModelTelemetrySummary
        {
            modelName = string.IsNullOrWhiteSpace(doc.Title) ? "İsimsiz Proje.rvt" : doc.Title,
            revitVersion = doc.Application?.VersionNumber ?? "2026",
            isPreview = false,
            roomCount = roomCount,
            areaCount = areaCount,
            wallCount = wallCount,
            sheetCount = sheetCount,
            viewCount = viewCount,
            warningCount = warningCount,
            linkCount = linkCount,
            healthScore = score
        };
    }
    /// <summary>
    /// Builds the name lists for tool option dropdowns; it returns an empty context when no
    /// document is open.
    /// </summary>
    private ToolModelContext ReadModelContextCore()
    {
        var ctx = new ToolModelContext();
        var doc = uiApp.ActiveUIDocument?.Document;
        if (doc == null) return ctx;
        // One catch covers every list, so an exception partway through returns the context with
        // the lists filled so far and the rest left at their defaults.
        try
        {
            // Levels are sorted by elevation before duplicates are removed, so when two levels
            // share a name only the lower one's position is kept.
            ctx.levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).WhereElementIsNotElementType().Cast<Level>().OrderBy(l => l.Elevation).Select(l => l.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var allViews = new FilteredElementCollector(doc).OfClass(typeof(View)).WhereElementIsNotElementType().Cast<View>().ToList();
            ctx.viewTemplates = allViews
                .Where(v => v.IsTemplate && !string.IsNullOrWhiteSpace(v.Name))
                .Select(v => v.Name)
                .OrderBy(n => n)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Only plan, ceiling, 3D and elevation views are listed, and the list is cut to the
            // first 100 names in sorted order.
            ctx.views = allViews
                .Where(v => !v.IsTemplate && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan || v.ViewType == ViewType.ThreeD || v.ViewType == ViewType.Elevation) && !string.IsNullOrWhiteSpace(v.Name))
                .Select(v => v.Name)
                .OrderBy(n => n)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(100)
                .ToList();
            // Schedule names are sorted but not de-duplicated, unlike the other view lists.
            ctx.schedules = allViews
                .Where(v => !v.IsTemplate && v.ViewType == ViewType.Schedule && !string.IsNullOrWhiteSpace(v.Name))
                .Select(v => v.Name)
                .OrderBy(n => n)
                .ToList();
            ctx.wallTypes = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Select(w => w.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();
            ctx.floorTypes = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().Select(f => f.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();
            ctx.ceilingTypes = new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<CeilingType>().Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();
            ctx.dimensionTypes = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().Select(d => d.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();
            ctx.elevationTypes = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().Where(vft => vft.ViewFamily == ViewFamily.Elevation && !string.IsNullOrWhiteSpace(vft.Name)).Select(vft => vft.Name).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();
            // Labels take the form "Family : Type"; the trim removes a stray separator, so an
            // empty type name leaves just the family name.
            ctx.titleBlocks = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().OfType<FamilySymbol>().Select(fs => $"{fs.FamilyName ?? string.Empty} : {fs.Name ?? string.Empty}".Trim(' ', ':')).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            // The host model entry is always first, ahead of the link instance names.
            ctx.links = new List<string> { "Aktif Model (Host)" };
            ctx.links.AddRange(new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Select(l => l.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase));
            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements();
            // Only the first 80 rooms are labelled. Example: number "101" and name "Office" give
            // "101 - Office"; an empty number gives " - Office", which the trim turns into
            // "Office".
            foreach (var r in rooms.Take(80))
            {
                var number = r.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "";
                var name = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? r.Name ?? "";
                var label = $"{number} - {name}".Trim(' ', '-');
                if (!string.IsNullOrWhiteSpace(label)) ctx.rooms.Add(label);
            }
            // Room parameters are sampled from the first room only and are limited to writable
            // string parameters.
            if (rooms.Count > 0)
            {
                foreach (Parameter p in rooms[0].Parameters)
                {
                    if (p.IsReadOnly || p.StorageType != StorageType.String) continue;
                    if (!string.IsNullOrWhiteSpace(p.Definition?.Name)) ctx.roomParameters.Add(p.Definition.Name);
                }
                ctx.roomParameters = ctx.roomParameters.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
            }
            // Wall parameters come from a single wall and, unlike the room list, include read-only
            // and non-string parameters.
            var wall = new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().FirstElement();
            if (wall != null)
            {
                foreach (Parameter p in wall.Parameters)
                {
                    if (!string.IsNullOrWhiteSpace(p.Definition?.Name)) ctx.wallParameters.Add(p.Definition.Name);
                }
                ctx.wallParameters = ctx.wallParameters.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
            }
            // ── Model line styles (Line Style dropdown için) ──────────────────
            var lineStyles = new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.CurveElement))
                .WhereElementIsNotElementType()
                .Cast<Autodesk.Revit.DB.CurveElement>()
                .Select(c => c.LineStyle?.Name ?? "")
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n)
                .ToList();
            // An empty result leaves the context's own lineStyles value in place instead of
            // replacing it with an empty list.
            if (lineStyles.Count > 0) ctx.lineStyles = lineStyles;

            // ── Hosted family types (Hosted Family Name dropdown için) ─────────
            var hostedFams = new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.FamilyInstance))
                .WhereElementIsNotElementType()
                .Cast<Autodesk.Revit.DB.FamilyInstance>()
                .Take(120)
                .ToList();
            // The sample is the first 120 family instances of any kind; from those, at most 60
            // distinct "Family : Type" names are kept, and settable string parameters are read
            // from the first instance only.
            if (hostedFams.Count > 0)
            {
                foreach (var fi in hostedFams)
                {
                    var fName = fi.Symbol?.FamilyName ?? "";
                    var sName = fi.Name ?? "";
                    var combo = string.IsNullOrWhiteSpace(fName) ? sName : $"{fName} : {sName}";
                    if (!string.IsNullOrWhiteSpace(combo)) ctx.hostedFamilyTypes.Add(combo);
                }
                ctx.hostedFamilyTypes = ctx.hostedFamilyTypes
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .Take(60)
                    .ToList();
                foreach (Parameter p in hostedFams[0].Parameters)
                {
                    if (p.IsReadOnly || p.StorageType != StorageType.String) continue;
                    if (!string.IsNullOrWhiteSpace(p.Definition?.Name)) ctx.hostedParameters.Add(p.Definition.Name);
                }
                ctx.hostedParameters = ctx.hostedParameters
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList();
            }
            // ── Appearance & Measure: available category names ────────────────
            if (doc.Settings?.Categories != null)
            {
                foreach (Autodesk.Revit.DB.Category cat in doc.Settings.Categories)
                {
                    if (!string.IsNullOrWhiteSpace(cat?.Name))
                        ctx.categories.Add(cat.Name);
                }
                // After sorting, only the first 120 category names are kept.
                ctx.categories = ctx.categories
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .Take(120)
                    .ToList();
            }
        }
        catch { }
        return ctx;
    }
    private ToolExecutionReport ExecuteToolCore(string toolId, string? argument)
    {
        // The lookup accepts either the raw id or its normalized form, both compared without
        // regard to case.
        var canonicalToolId = Shared.Studio.ThemeShell.NormalizeToolCatalogId(toolId);
        var tool = StudioCatalog.GetAllTools().FirstOrDefault(t => string.Equals(t.id, toolId, StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrWhiteSpace(canonicalToolId) && string.Equals(t.id, canonicalToolId, StringComparison.OrdinalIgnoreCase)));
        var doc = uiApp.ActiveUIDocument?.Document;
        // An unknown tool or a missing document returns a report with a summary message instead of
        // throwing.
        if (tool == null)
        {
            return new ToolExecutionReport { toolId = toolId, toolTitle = toolId, executedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), summary = "Modül bulunamadı." };
        }
        if (doc == null)
        {
            return new ToolExecutionReport { toolId = tool.id, toolTitle = tool.title, executedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), summary = "Aktif bir Revit projesi açık değil." };
        }

        // Seçim kapsamı "selected" ve payload.selectedIds=[] ise argument'taki selectedIds'i Revit seçimiyle doldur.
        try
        {
            // Any failure in this step is swallowed and leaves argument unchanged.
            var revitSel = uiApp.ActiveUIDocument?.Selection?.GetElementIds();
            if (revitSel != null && revitSel.Count > 0)
            {
                var payload = Core.ToolActionPayload.Parse(argument);
                if (payload.selectedIds.Count == 0)
                {
                    // payload.selectedIds boş → Revit seçimiyle doldur
                    var scopeVal = payload.GetString("scope", "");
                    var wallScope = payload.GetString("wall_scope", "");
                    var roomScope = payload.GetString("room_scope", "");
                    // The Revit selection is used only when one of the three scope keys equals
                    // "selected" and the parsed payload has no selectedIds of its own.
                    if (
                        string.Equals(scopeVal,   "selected", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(wallScope,  "selected", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(roomScope,  "selected", StringComparison.OrdinalIgnoreCase))
                    {
                        // GetIdLong yields -1 when an id cannot be read, and the filter drops such
                        // values.
                        var ids = revitSel.Select(GetIdLong).Where(v => v > 0).ToList();
                        // This is a plain text replacement, so it only takes effect when argument
                        // contains the exact compact text "selectedIds":[] with no spaces.
                        if (ids.Count > 0 && !string.IsNullOrWhiteSpace(argument))
                            argument = argument.Replace("\"selectedIds\":[]", "\"selectedIds\":[" + string.Join(",", ids) + "]");
                    }
                }
            }
        }
        catch { /* sessizce geç — argument değiştirilmese de tool çalışır */ }

        // The switch uses the catalog's own id, not the caller's text. A tool that is in the
        // catalog but has no engine here throws InvalidOperationException instead of returning a
        // report.
        var report = tool.id switch
        {
            // ── Manage Engines ─────────────────────────────────────────
            "solve.health"               => ManageEngines.RunModelHealth(doc, tool, argument),
            "solve.enterprise75"         => ManageEngines.RunEnterprise75(doc, tool, argument),
            "solve.naming_controller"    => ManageEngines.RunNamingController(doc, tool, argument),
            "solve.ai_qc"                => ManageEngines.RunAiQcChecker(doc, tool, argument),

            // ── Room Engines ───────────────────────────────────────────
            "solve.room_materials"       => RoomEngines.RunRoomMaterialCollector(doc, tool, argument),
            "solve.room_sync"            => RoomEngines.RunRoomParameterSynchronizer(doc, tool, argument),
            "solve.change_finishes"      => RoomEngines.RunChangeFinishes(doc, tool, argument),
            "solve.finish_by_room"       => RoomEngines.RunFinishByRoomData(doc, tool, argument),
            "solve.room_to_3d"           => RoomEngines.RunRoomTo3D(doc, tool, argument),
            "solve.room_3d_name"         => RoomEngines.RunRoom3DName(doc, tool, argument),

            // ── Wall/View/Sheet Engines ────────────────────────────────
            "solve.wall_area"            => WallViewSheetEngines.RunWallAreaCalculator(doc, tool, argument),
            "solve.wall_elevations"      => WallViewSheetEngines.RunWallElevations(doc, tool, argument),
            "solve.wall_mark"            => WallViewSheetEngines.RunWallMarkTo(doc, tool, argument),
            "solve.wall_openings"        => WallViewSheetEngines.RunWallOpenings(doc, tool, argument),
            "solve.underlay_prep"        => WallViewSheetEngines.RunUnderlayPrep(doc, tool, argument),
            "solve.remove_categories"    => WallViewSheetEngines.RunRemoveCategories(doc, tool, argument),
            "solve.viewport_liner"       => WallViewSheetEngines.RunViewportLiner(doc, tool, argument),
            "solve.room_book"            => WallViewSheetEngines.RunRoomBookAutopilot(doc, tool, argument),
            "solve.logo_to_vector"       => WallViewSheetEngines.RunLogoToVector(doc, tool, argument),

            // ── Annotation & Text Engines ──────────────────────────────
            "solve.auto_dimension"       => AnnotationTextEngines.RunAutoDimension(doc, tool, argument),
            "solve.dimension_inspector"  => AnnotationTextEngines.RunDimensionInspector(doc, tool, argument),
            "solve.line_length"          => AnnotationTextEngines.RunLineLength(doc, tool, argument),
            "solve.capitalizer"          => AnnotationTextEngines.RunCapitalizer(doc, tool, argument),

            _ => throw new InvalidOperationException("Tanımsız araç ID: " + tool.id)
        };

        // Rapor dosyasını kaydet
        report.executedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // The timestamp is set before saving, so the saved files and the returned report carry the
        // same executedAt value.
        Core.StudioReportExporter.SaveReportFiles(report, ModelName);
        return report;
    }
    private static ElementId CreateId(long id) => Veltavex.Shared.Revit.Ids.Create(id);
    /// <summary>
    /// The -1 default makes an unreadable id fail the positive-id filter in ExecuteToolCore.
    /// </summary>
    private static long GetIdLong(ElementId id) => Veltavex.Shared.Revit.Ids.SafeValue(id, -1L);
}
