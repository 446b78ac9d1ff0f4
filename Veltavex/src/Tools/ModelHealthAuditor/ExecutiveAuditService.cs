/*
 * Gathers read-only audit data from a Revit document (rooms, walls, sheets with their viewports,
 * model health, plan-view underlays and view dimensions) into string-keyed dictionaries and passes
 * each set to ModelHealthRules for summarising. A per-thread batch cache lets a caller open a
 * scope for one document, so repeated audit calls inside it reuse the first collected summary
 * instead of scanning the model again. Cached summaries are handed out as new top-level
 * dictionaries, while nested values stay shared with the cache. Scopes nest through a depth
 * counter, and the disposal that brings the depth to zero drops the cache.
 * CollectExecutiveAuditBundle chains the preflight, room, wall and sheet audits and a remediation
 * plan into one bundle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Veltavex.Shared.Revit;
using Veltavex.Tools.DimensionInspector;
using Veltavex.Tools.ModelHealthAuditor;
using Veltavex.Tools.UnderlayViewPrep;

namespace Veltavex.Tools.ModelHealthAuditor {

    /// <summary>
    /// Revit-side collectors that feed <see cref="ModelHealthRules"/> — read-only, no transactions.
    ///
    /// <para><b>Batch snapshot:</b> nested <c>using</c> blokları aynı belgede ikinci tam tarama yapmaz.</para>
    /// </summary>
    public static class ExecutiveAuditService {
        /// <summary>
        /// Each thread sees its own cache, so a scope opened on one thread has no effect on audits
        /// run on another. Only one document is cached per thread; opening a scope for a different
        /// document replaces the current cache.
        /// </summary>
        [ThreadStatic]
        static BatchCache _batchCache;

        /// <summary>
        /// Per-document store of collected summaries. A null field means that audit has not run yet
        /// in this scope. Depth counts the scopes that currently share this cache.
        /// </summary>
        private sealed class BatchCache {
            public BatchCache(Document document) => Document = document;
            public Document Document { get; }
            public int Depth { get; set; }
            public bool IncludeSheetViewportAudit { get; set; } = true;
            public Dictionary<string, object> Rooms;
            public Dictionary<string, object> Walls;
            public Dictionary<string, object> Sheets;
            public Dictionary<string, object> Health;
            public Dictionary<string, object> Underlays;
            public Dictionary<string, object> ExecutiveBundle;
        }

        /// <summary>Belge aynı örnekse rapordaki (Karar) ardışık denetimleri tek taramaya indirir.</summary>
        public static IDisposable BeginBatchScope(Document doc, bool includeSheetViewportAudit = true) {
            // Null, invalid or family documents get a scope that does nothing on dispose, and no
            // cache is created, so audits on them always run a full scan.
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument) {
                return new BatchScope(false);
            }
            // A nested scope on the same document shares the existing cache. It saves the current
            // sheet flag so that disposing it can restore the outer setting. For example, an outer
            // scope with true and an inner scope with false skip the sheet audit only until the
            // inner scope is disposed.
            if (_batchCache != null && ReferenceEquals(_batchCache.Document, doc)) {
                bool prevSheetFlag = _batchCache.IncludeSheetViewportAudit;
                _batchCache.Depth++;
                // A nested scope can only switch the sheet audit off, never back on; passing true
                // leaves an outer false in place.
                if (!includeSheetViewportAudit) {
                    _batchCache.IncludeSheetViewportAudit = false;
                }
                return new BatchScope(true, true, prevSheetFlag);
            }
            // New outermost scope: depth starts at 1, and its scope object restores no flag
            // because the whole cache is discarded when it closes.
            _batchCache = new BatchCache(doc) { Depth = 1, IncludeSheetViewportAudit = includeSheetViewportAudit };
            return new BatchScope(true);
        }

        /// <summary>
        /// True unless a batch scope for this same document has switched the sheet/viewport audit
        /// off.
        /// </summary>
        internal static bool IsBatchSheetViewportAuditEnabled(Document doc) {
            return _batchCache == null || !ReferenceEquals(_batchCache.Document, doc) || _batchCache.IncludeSheetViewportAudit;
        }

        /// <summary>
        /// Health is collected lazily once per batch and stored on first use. Unlike the other
        /// audits, the stored dictionary itself is returned rather than a copy.
        /// </summary>
        internal static Dictionary<string, object> GetCachedOrCollectHealth(Document doc) {
            if (_batchCache != null && ReferenceEquals(_batchCache.Document, doc)) {
                BatchCache cache = _batchCache;
                return cache.Health ?? (cache.Health = ModelHealthService.CollectAndAuditModelHealth(
                    doc, "by_signature", null, null, 300, includeSheetPlacement: true, includeHygiene: true));
            }
            // Outside a batch the same arguments are used, so cached and uncached health results
            // are built identically.
            return ModelHealthService.CollectAndAuditModelHealth(
                doc, "by_signature", null, null, 300, includeSheetPlacement: true, includeHygiene: true);
        }

        /// <summary>
        /// Tries the built-in parameter first, then the first parameter found by the fallback name.
        /// A missing parameter or a null string gives an empty, trimmed result, which callers test
        /// by length.
        /// </summary>
        static string ParameterText(Element element, BuiltInParameter builtIn, string fallback) {
            Parameter p = element.get_Parameter(builtIn) ?? element.GetParameters(fallback).FirstOrDefault();
            return (p?.AsString() ?? "").Trim();
        }

        /// <summary>
        /// On a cache hit a copy is returned, so adding or removing keys in the result does not
        /// change the stored summary.
        /// </summary>
        public static Dictionary<string, object> AuditDocumentRoomAnalytics(Document doc) {
            if (_batchCache != null && ReferenceEquals(_batchCache.Document, doc) && _batchCache.Rooms != null) {
                return new Dictionary<string, object>(_batchCache.Rooms, StringComparer.Ordinal);
            }
            using (var roomCollector = new FilteredElementCollector(doc)) {
                List<Dictionary<string, object>> rooms = new List<Dictionary<string, object>>();
                // Only room instances are read; element types are excluded before the cast.
                foreach (Room r in roomCollector.OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>()) {
                    // Empty parameter text falls back to the room's own Name or Number property,
                    // or to a placeholder label when those are also null.
                    string name = ParameterText(r, BuiltInParameter.ROOM_NAME, "Name");
                    string number = ParameterText(r, BuiltInParameter.ROOM_NUMBER, "Number");
                    string dept = ParameterText(r, BuiltInParameter.ROOM_DEPARTMENT, "Department");
                    // Rooms whose level id does not resolve to a Level are reported under a
                    // placeholder level name instead of failing.
                    Level lvl = doc.GetElement(r.LevelId) as Level;
                    rooms.Add(new Dictionary<string, object>
                    {
                        { "room_id", Ids.Val(r.Id) },
                        { "name", name.Length > 0 ? name : (r.Name ?? "Unnamed") },
                        { "number", number.Length > 0 ? number : (r.Number ?? "?") },
                        { "department", dept.Length > 0 ? dept : "Unassigned" },
                        { "level_name", lvl?.Name ?? "Unspecified Level" },
                        { "area_sqft", r.Area },
                        { "perimeter_ft", r.Perimeter },
                        { "unbounded_height_ft", r.UnboundedHeight },
                        { "has_location", r.Location != null },
                        { "finishes", new Dictionary<string, object>
                          {
                              { "floor_finish", ParameterText(r, BuiltInParameter.ROOM_FINISH_FLOOR, "Floor Finish") },
                              { "wall_finish", ParameterText(r, BuiltInParameter.ROOM_FINISH_WALL, "Wall Finish") },
                              { "base_finish", ParameterText(r, BuiltInParameter.ROOM_FINISH_BASE, "Base Finish") },
                              { "ceiling_finish", ParameterText(r, BuiltInParameter.ROOM_FINISH_CEILING, "Ceiling Finish") }
                            }
                        }
                      });
                }
                // The summary is stored before a copy is returned, so later calls in the same
                // scope take the hit path above.
                Dictionary<string, object> state = ModelHealthRules.SummarizeRoomFinishAnalytics(rooms, 12.0, 28.0);
                if (_batchCache != null && ReferenceEquals(_batchCache.Document, doc)) {
                    _batchCache.Rooms = state;
                    return new Dictionary<string, object>(state, StringComparer.Ordinal);
                }
                return state;
            }
        }

        /// <summary>
        /// Same cache-then-copy pattern as the room audit, keyed on the Walls slot.
        /// </summary>
        public static Dictionary<string, object> AuditDocumentWallCoordination(Document doc) {
            if (_batchCache != null && ReferenceEquals(_batchCache.Document, doc) && _batchCache.Walls != null) {
                return new Dictionary<string, object>(_batchCache.Walls, StringComparer.Ordinal);
            }
            using (var collector = new FilteredElementCollector(doc)) {
                List<Dictionary<string, object>> walls = new List<Dictionary<string, object>>();
                foreach (Wall w in collector.OfClass(typeof(Wall)).WhereElementIsNotElementType().Cast<Wall>()) {
                    // Walls without a location curve keep a length of 0.
                    double lenMm = 0;
                    LocationCurve loc = w.Location as LocationCurve;
                    if (loc != null) {
                        using (Curve crv = loc.Curve) {
                            // Revit's internal length unit is the foot, so multiplying by 304.8
                            // converts to millimetres; a 10 ft wall gives 3048 mm.
                            lenMm = crv.Length * 304.8;
                        }
                    }
                    // When the parameter is absent, the wall counts as constrained. When it is
                    // present, a positive element id (a level is set) counts as constrained.
                    Parameter topConstraint = w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                    // A missing area parameter reads as 0 instead of throwing.
                    double grossSqft = w.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0;
                    var insertsList = new List<Dictionary<string, object>>();
                    // Requests every kind of insert the call offers: rectangular openings,
                    // shadows, embedded walls and shared embedded inserts.
                    var insertIds = w.FindInserts(true, true, true, true);
                    foreach (ElementId inId in insertIds) {
                        Element ins = doc.GetElement(inId);
                        // Ids that no longer resolve to an element are skipped.
                        if (ins == null) continue;
                        string insMark = ParameterText(ins, BuiltInParameter.ALL_MODEL_MARK, "Mark");
                        // HostMark is looked up by name only, with no built-in fallback, and
                        // becomes an empty string when absent.
                        Parameter hosMark = ins.GetParameters("HostMark").FirstOrDefault();
                        string hosMarkVal = (hosMark?.AsString() ?? "").Trim();
                        insertsList.Add(new Dictionary<string, object>
                        {
                            { "insert_id", Ids.Val(ins.Id) },
                            { "name", ins.Name ?? ("Insert " + Ids.Val(inId)) },
                            { "mark", insMark },
                            { "host_mark_value", hosMarkVal }
                        });
                    }
                    walls.Add(new Dictionary<string, object>
                    {
                        { "wall_id", Ids.Val(w.Id) },
                        { "wall_name", w.Name ?? "Wall" },
                        { "wall_mark", ParameterText(w, BuiltInParameter.ALL_MODEL_MARK, "Mark") },
                        { "length_mm", lenMm },
                        { "has_top_constraint", topConstraint == null || Ids.Val(topConstraint.AsElementId()) > 0 },
                        { "gross_area_sqft", grossSqft > 0 ? grossSqft : 0 },
                        { "net_area_sqft", grossSqft },
                        { "opening_area_sqft", 0d },
                        { "hosted_inserts", insertsList }
                    });
                }
                Dictionary<string, object> wallState = ModelHealthRules.SummarizeWallCoordinationAudit(walls, 150.0, 0.65);
                if (_batchCache != null && ReferenceEquals(_batchCache.Document, doc)) {
                    _batchCache.Walls = wallState;
                    return new Dictionary<string, object>(wallState, StringComparer.Ordinal);
                }
                return wallState;
            }
        }

        /// <summary>
        /// The batch check is made once and reused for the skip test, the cache hit and the store
        /// below.
        /// </summary>
        public static Dictionary<string, object> AuditSheetsAndViewports(Document doc) {
            bool batch = _batchCache != null && ReferenceEquals(_batchCache.Document, doc);
            // When a batch has switched this audit off, an empty summary is marked as skipped and
            // returned. It is not cached, so a later scope with the flag restored still runs the
            // real audit.
            if (batch && !_batchCache.IncludeSheetViewportAudit) {
                Dictionary<string, object> skip = ModelHealthRules.SummarizeSheetViewportAudit(
                    new List<Dictionary<string, object>>(), null, 2.5);
                skip["skipped_optional"] = true;
                skip["status_note"] = "Pafta/Viewport denetimi istege bagli olarak atlandi.";
                return skip;
            }
            if (batch && _batchCache.Sheets != null) {
                return new Dictionary<string, object>(_batchCache.Sheets, StringComparer.Ordinal);
            }

            // Viewports are grouped by sheet id in a single pass, so each sheet needs a dictionary
            // lookup instead of another collector.
            Dictionary<long, List<Viewport>> viewportsBySheet = new Dictionary<long, List<Viewport>>();
            using (var vpCollector = new FilteredElementCollector(doc)) {
                foreach (Viewport vp in vpCollector.OfClass(typeof(Viewport)).WhereElementIsNotElementType().OfType<Viewport>()) {
                    long sheetId = Ids.Val(vp.SheetId);
                    // Viewports whose sheet id is not positive are not placed on a sheet and are
                    // left out.
                    if (sheetId <= 0) continue;
                    if (!viewportsBySheet.TryGetValue(sheetId, out List<Viewport> bucket)) {
                        bucket = new List<Viewport>();
                        viewportsBySheet[sheetId] = bucket;
                    }
                    bucket.Add(vp);
                }
            }

            using (var sheetCollector = new FilteredElementCollector(doc)) {
                List<ViewSheet> sheets = sheetCollector.OfClass(typeof(ViewSheet))
                    .WhereElementIsNotElementType()
                    .OfType<ViewSheet>()
                    .ToList();
                List<Dictionary<string, object>> sheetStates = new List<Dictionary<string, object>>();
                // Templates and placeholder sheets are skipped, although the count used below
                // still includes them.
                foreach (ViewSheet sheet in sheets.Where(s => !s.IsTemplate && !s.IsPlaceholder)) {
                    // Box outlines are read only for the sheet shown in the active view, or for
                    // every sheet when the document has three or fewer. With five sheets and a
                    // floor plan active, no sheet gets outline data.
                    bool geom = (doc.ActiveView != null && sheet.Id == doc.ActiveView.Id) || sheets.Count <= 3;
                    var vpEntries = new List<Dictionary<string, object>>();
                    if (viewportsBySheet.TryGetValue(Ids.Val(sheet.Id), out List<Viewport> vps)) {
                        foreach (Viewport vp in vps) {
                            View viewObj = doc.GetElement(vp.ViewId) as View;
                            XYZ center = vp.GetBoxCenter();
                            var entry = new Dictionary<string, object> {
                                { "viewport_id", Ids.Val(vp.Id) },
                                { "view_id", Ids.Val(vp.ViewId) },
                                { "view_name", viewObj?.Name ?? "" },
                                { "view_type", viewObj?.ViewType.ToString() ?? "" },
                                { "scale", viewObj?.Scale ?? 0 },
                                { "box_center_ft", new[] { center.X, center.Y } }
                            };
                            // Both keys are always present and stay null when geometry is not
                            // read, so consumers can rely on the key set.
                            entry["box_min_ft"] = null;
                            entry["box_max_ft"] = null;
                            if (geom) {
                                using (Outline outline = vp.GetBoxOutline()) {
                                    entry["box_min_ft"] = new[] { outline.MinimumPoint.X, outline.MinimumPoint.Y };
                                    entry["box_max_ft"] = new[] { outline.MaximumPoint.X, outline.MaximumPoint.Y };
                                }
                            }
                            vpEntries.Add(entry);
                        }
                    }
                    sheetStates.Add(new Dictionary<string, object>
                    {
                        { "sheet_id", Ids.Val(sheet.Id) },
                        { "sheet_number", sheet.SheetNumber },
                        { "sheet_name", sheet.Name },
                        { "viewports", vpEntries }
                    });
                }
                // The second and third arguments match the skipped path above, so both results
                // come from the same summariser settings.
                Dictionary<string, object> sheetState = ModelHealthRules.SummarizeSheetViewportAudit(sheetStates, null, 2.5);
                if (batch) {
                    _batchCache.Sheets = sheetState;
                    return new Dictionary<string, object>(sheetState, StringComparer.Ordinal);
                }
                return sheetState;
            }
        }

        /// <summary>Health + plan view prep (non-destructive).</summary>
        public static Dictionary<string, object> RunDocumentPreflight(
            Document doc,
            View view = null,
            string profile = "standard_qa",
            Dictionary<string, object> health = null,
            Dictionary<string, object> existingUnderlays = null,
            bool includeSheetCheck = false)
        {
            // A caller-supplied health summary avoids a second collection; otherwise the batch
            // cache or a fresh scan supplies it.
            if (health == null) health = GetCachedOrCollectHealth(doc);
            // With no explicit view, the document's active view is used and may be null.
            View v = view ?? doc.ActiveView;
            bool batch = _batchCache != null && ReferenceEquals(_batchCache.Document, doc);

            Dictionary<string, object> underlays;
            // Underlay data comes first from the argument, then from the batch cache, and only
            // then from a new audit. Only a new audit is stored in the cache.
            if (existingUnderlays != null) {
                underlays = new Dictionary<string, object>(existingUnderlays, StringComparer.Ordinal);
            } else if (batch && _batchCache.Underlays != null) {
                underlays = new Dictionary<string, object>(_batchCache.Underlays, StringComparer.Ordinal);
            } else {
                // The sheet check runs when requested or when an active batch for this document
                // still allows sheet auditing.
                underlays = UnderlayViewPrepService.AuditPlanViews(doc, null, false, includeSheetCheck || (batch && _batchCache.IncludeSheetViewportAudit),
                        out List<PlanUnderlayStatus> _, null, null)
                    .ToDictionary(p => p.Key, p => p.Value);
                if (batch) _batchCache.Underlays = underlays;
            }

            Dictionary<string, object> dims = null;
            // Dimension auditing applies only to non-template plan, section and elevation views;
            // for any other view the dims summary stays null.
            bool viewDims = v != null && !v.IsTemplate && (v.ViewType == ViewType.FloorPlan
                || v.ViewType == ViewType.CeilingPlan || v.ViewType == ViewType.EngineeringPlan
                || v.ViewType == ViewType.Section || v.ViewType == ViewType.Elevation);
            if (viewDims) {
                dims = DimensionInspectorService.AuditViewDimensionsAndWalls(doc, v, null, null, 100.0, null, null)
                    .ToDictionary(p => p.Key, p => p.Value);
            }

            // The three input summaries are attached to the evaluated result, so callers can read
            // them back from one dictionary.
            Dictionary<string, object> pre = ModelHealthRules.EvaluatePreflightPipeline(health, underlays, dims, profile);
            pre["health_summary"] = health;
            pre["view_prep_summary"] = underlays;
            pre["dimension_summary"] = dims;
            return pre;
        }

        public static Dictionary<string, object> CollectExecutiveAuditBundle(Document doc, View view = null, string profile = "standard_qa") {
            // Only the default call (no explicit view, standard profile) inside a batch for this
            // document is cached. A bundle for a specific view or profile is always rebuilt.
            bool cacheable = view == null && string.Equals(profile, "standard_qa", StringComparison.Ordinal)
                && _batchCache != null && ReferenceEquals(_batchCache.Document, doc);
            if (cacheable && _batchCache.ExecutiveBundle != null) {
                return new Dictionary<string, object>(_batchCache.ExecutiveBundle, StringComparer.Ordinal);
            }

            Dictionary<string, object> pre = RunDocumentPreflight(doc, view, profile);
            // Health is taken back from the preflight result, so it is collected at most once for
            // the bundle.
            Dictionary<string, object> health = (Dictionary<string, object>)pre["health_summary"];
            // Inside a batch scope, these audits reuse any summaries already collected for this
            // document.
            Dictionary<string, object> roomState = AuditDocumentRoomAnalytics(doc);
            Dictionary<string, object> wallState = AuditDocumentWallCoordination(doc);
            Dictionary<string, object> sheetState = AuditSheetsAndViewports(doc);
            // The remediation plan is prepared for the given view or, when none is given, for the
            // active view.
            Dictionary<string, object> fixPlan = DocumentRemediationService.Prepare(doc, view ?? doc.ActiveView, null, null).Plan;

            // The timestamp is local time in a fixed invariant-culture format, so it does not
            // change with the user's regional settings.
            Dictionary<string, object> bundle = ModelHealthRules.SynthesizeExecutiveAuditBundle(
                doc.Title, pre, health, roomState, wallState, sheetState, fixPlan,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            if (cacheable) {
                _batchCache.ExecutiveBundle = bundle;
                return new Dictionary<string, object>(bundle, StringComparer.Ordinal);
            }
            return bundle;
        }

        /// <summary>
        /// Handle returned by BeginBatchScope. Disposing it closes one level of the shared cache
        /// depth.
        /// </summary>
        private sealed class BatchScope : IDisposable {
            /// <summary>
            /// False for the no-op scope given to null, invalid or family documents, so disposing
            /// it never touches the cache.
            /// </summary>
            private readonly bool _ownsDepth;
            private readonly bool _prevSheetFlag;
            private readonly bool _restoreSheetFlag;
            private bool _disposed;

            public BatchScope(bool ownsDepth, bool restoreSheetFlag = false, bool prevSheetFlag = true) {
                _ownsDepth = ownsDepth;
                _restoreSheetFlag = restoreSheetFlag;
                _prevSheetFlag = prevSheetFlag;
            }

            public void Dispose() {
                // Repeated Dispose calls are ignored, so depth is decremented at most once per
                // scope.
                if (_disposed) return;
                _disposed = true;
                if (!_ownsDepth || _batchCache == null) return;
                _batchCache.Depth--;
                // When the last scope closes, the cache is dropped. Otherwise a nested scope puts
                // back the sheet flag it saved when it opened.
                if (_batchCache.Depth <= 0) {
                    _batchCache = null;
                } else if (_restoreSheetFlag) {
                    _batchCache.IncludeSheetViewportAudit = _prevSheetFlag;
                }
            }
        }
    }
}
