/*
 * Gathers governance data from a Revit document into lists of string-keyed dictionaries: scope box
 * assignments, workset membership, family type usage and schedule shape and placement. Each Audit
 * method runs its Collect step and passes the rows to a rules class (EnterpriseViewGovernanceRules
 * or EnterpriseWorksharingRules), which builds the summary. Most loops wrap each element in its
 * own try/catch, so an element that throws loses only its own row or count. The private helpers at
 * the bottom do shared work. Count tallies element-id parameter references. Discover walks
 * geometry recursively to find intersecting elements of named categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    public static partial class EnterpriseCollectors
    {
        /// <summary>
        /// Runs three passes. The first two fill count dictionaries keyed by scope box id value,
        /// and the third joins them onto one row per scope box. The order matters because scope
        /// rows read the counts, which must be complete first. Only 3D views add to
        /// governedViewRows, but every non-template view can add to the view counts.
        /// </summary>
        public static Dictionary<string, object> AuditScopeBoxes(Document doc)
        {
            // Used only for the Contains test that sets is_placed_on_sheet on each 3D view row.
            var governedViewIds = GovernancePlacedViews(doc);
            // Maps a scope box id value to the number of non-template views whose
            // VIEWER_VOLUME_OF_INTEREST_CROP parameter points at it.
            var governedViewCounts = new Dictionary<long, int> { };
            var governedDatumCounts = new Dictionary<long, int> { };
            var governedViewRows = new List<Dictionary<string, object>> { };
            var scopeRows = new List<Dictionary<string, object>> { };
            try
            {
                using (var views = new FilteredElementCollector(doc))
                {
                    foreach (View view in views.OfClass(typeof(View)))
                    {
                        try
                        {
                            // Templates are skipped before counting, so they neither add
                            // assignments nor produce rows.
                            if (view.IsTemplate) continue;
                            // Counting runs for every view kind, such as plans and sections. The
                            // 3D check below only decides whether a row is also added.
                            Count(governedViewCounts, view, BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
                            if (view is View3D view3D)
                            {
                                long viewIdValue = Veltavex.Shared.Revit.Ids.Val(view3D.Id);
                                governedViewRows.Add(new Dictionary<string, object>
                                {
                                    ["view_id"] = viewIdValue,
                                    ["name"] = string.IsNullOrEmpty(view3D.Name) ? "3D View" : view3D.Name,
                                    ["is_perspective"] = view3D.IsPerspective,
                                    ["is_section_box_active"] = view3D.IsSectionBoxActive,
                                    ["is_placed_on_sheet"] = governedViewIds.Contains(viewIdValue)
                                });
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // Grids and levels read the same DATUM_VOLUME_OF_INTEREST parameter into one
            // dictionary, so assigned_datum_count combines both kinds. Each type has its own try,
            // so a failure while collecting grids does not stop levels.
            foreach (Type datumType in new[] { typeof(Grid), typeof(Level) })
            {
                try
                {
                    using (var collector = new FilteredElementCollector(doc))
                    {
                        foreach (Element datumElement in collector.OfClass(datumType))
                        {
                            try { Count(governedDatumCounts, datumElement, BuiltInParameter.DATUM_VOLUME_OF_INTEREST); } catch { }
                        }
                    }
                }
                catch { }
            }
            try
            {
                using (var collector = new FilteredElementCollector(doc))
                {
                    // Only scope box instances are taken; the category's element types are
                    // excluded.
                    foreach (Element scopeBoxElement in collector.OfCategory(BuiltInCategory.OST_VolumeOfInterest).WhereElementIsNotElementType())
                    {
                        try
                        {
                            long scopeIdValue = Veltavex.Shared.Revit.Ids.Val(scopeBoxElement.Id);
                            // TryGetValue leaves 0 when the key is absent, so an unassigned scope
                            // box reports 0. For example, box 5001 referenced by 3 views and 2
                            // levels gives assigned_view_count 3 and assigned_datum_count 2.
                            governedViewCounts.TryGetValue(scopeIdValue, out int viewCount);
                            governedDatumCounts.TryGetValue(scopeIdValue, out int datumCount);
                            scopeRows.Add(new Dictionary<string, object>
                            {
                                ["element_id"] = scopeIdValue,
                                ["name"] = string.IsNullOrEmpty(scopeBoxElement.Name) ? "Scope Box" : scopeBoxElement.Name,
                                ["assigned_view_count"] = viewCount,
                                ["assigned_datum_count"] = datumCount
                            });
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return EnterpriseViewGovernanceRules.AuditScope(scopeRows, governedViewRows);
        }

        /// <summary>
        /// Emits one row per instance of four fixed classes. When the document is not workshared,
        /// workset_name is the tuple's Category text, for example "RVT Links" for a link. When it
        /// is workshared, the name starts at "Workset1" and is replaced by the trimmed display
        /// string of ELEM_PARTITION_PARAM when that string is present and not blank. For example, a
        /// wall whose parameter reads " Interiors " gets "Interiors". A null document yields an
        /// empty list.
        /// </summary>
        public static List<Dictionary<string, object>> CollectWorksetGovernanceRecords(Document doc)
        {
            var rows = new List<Dictionary<string, object>> { };
            if (doc == null) return rows;
            bool worksharedSource = doc.IsWorkshared;
            // The row's "category" field stores the Fallback column, not the Category column. The
            // Category column is used only as the workset name for non-workshared documents.
            var categories = new (Type Type, string Fallback, string Category)[]
            {
                (typeof(Grid), "Grids", "Shared Levels and Grids"),
                (typeof(Level), "Levels", "Shared Levels and Grids"),
                (typeof(RevitLinkInstance), "Revit Links", "RVT Links"),
                (typeof(Wall), "Walls", "Workset1")
            };
            // Each class gets its own disposed collector. Because FilteredElementCollector filters
            // narrow the same instance, one collector cannot be reused across classes.
            foreach ((Type type, string fallback, string category) in categories)
            {
                using (var collector = new FilteredElementCollector(doc))
                {
                    foreach (Element element in collector.OfClass(type).WhereElementIsNotElementType())
                    {
                        try
                        {
                            var name = element.Name;
                            if (string.IsNullOrEmpty(name)) name = fallback;
                            var worksetName = category;
                            if (worksharedSource)
                            {
                                worksetName = "Workset1";
                                // Both parameter reads go through EnterpriseModelReader.Attempt.
                                // The null-conditional HasValue check covers a null result, and a
                                // blank value string keeps "Workset1".
                                var parameter = EnterpriseModelReader.Attempt(() => element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM));
                                if (parameter?.HasValue == true)
                                {
                                    string parameterValue = EnterpriseModelReader.Attempt(() => parameter.AsValueString());
                                    if (!string.IsNullOrWhiteSpace(parameterValue)) worksetName = parameterValue.Trim();
                                }
                            }
                            rows.Add(new Dictionary<string, object>
                            {
                                ["element_id"] = Veltavex.Shared.Revit.Ids.Value(element.Id),
                                ["name"] = name,
                                ["category"] = fallback,
                                ["workset_name"] = worksetName
                            });
                        }
                        catch (Exception) { }
                    }
                }
            }
            return rows;
        }

        public static Dictionary<string, object> AuditWorksetGovernance(Document doc)
        {
            // The null-conditional check passes false for a null document, and the collector
            // returns an empty list in that case.
            return EnterpriseWorksharingRules.SummarizeWorksets(CollectWorksetGovernanceRecords(doc), doc?.IsWorkshared == true);
        }

        /// <summary>
        /// Works in two passes. The first counts family instances per type id value. The second
        /// emits one row per FamilySymbol with its count, so a type with no placed instances still
        /// appears with instance_count 0. For example, 12 instances of type 345 give that symbol's
        /// row instance_count 12. unhosted_orphan_count is written as 0 for every row.
        /// </summary>
        public static List<Dictionary<string, object>> CollectFamilyPerformanceRecords(Document doc)
        {
            var rows = new List<Dictionary<string, object>> { };
            if (doc == null) return rows;
            var instanceCounts = new Dictionary<long, int> { };
            using (var collector = new FilteredElementCollector(doc))
            {
                foreach (Element element in collector.OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType())
                {
                    try
                    {
                        var typeIdValue = Veltavex.Shared.Revit.Ids.Val(element.GetTypeId());
                        // Type id values of zero or below are skipped, so those instances count
                        // toward no type.
                        if (typeIdValue <= 0) continue;
                        instanceCounts[typeIdValue] = instanceCounts.TryGetValue(typeIdValue, out int existing) ? existing + 1 : 1;
                    }
                    catch (Exception) { }
                }
            }
            // The collector is disposed in the finally block, so it is released even though the
            // method returns from inside the try.
            var typeCollector = new FilteredElementCollector(doc);
            try
            {
                foreach (Element element in typeCollector.OfClass(typeof(FamilySymbol)).WhereElementIsElementType())
                {
                    try
                    {
                        // The cast sits inside the per-element try, so an element that is not a
                        // FamilySymbol loses only its own row.
                        var symbol = (FamilySymbol)element;
                        var symbolIdValue = Veltavex.Shared.Revit.Ids.Value(symbol.Id);
                        var family = symbol.Family;
                        rows.Add(new Dictionary<string, object>
                        {
                            ["symbol_id"] = symbolIdValue,
                            ["family_name"] = string.IsNullOrEmpty(family?.Name) ? "Family" : family.Name,
                            ["symbol_name"] = string.IsNullOrEmpty(symbol.Name) ? "Type" : symbol.Name,
                            ["category"] = string.IsNullOrEmpty(symbol.Category?.Name) ? "Generic Models" : symbol.Category.Name,
                            ["is_in_place"] = family?.IsInPlace == true,
                            ["instance_count"] = instanceCounts.TryGetValue(symbolIdValue, out int count) ? count : 0,
                            ["unhosted_orphan_count"] = 0
                        });
                    }
                    catch (Exception) { }
                }
                return rows;
            }
            finally
            {
                typeCollector?.Dispose();
            }
        }

        public static Dictionary<string, object> AuditFamilyPerformance(Document doc)
        {
            return EnterpriseWorksharingRules.SummarizeFamilies(CollectFamilyPerformanceRecords(doc));
        }

        /// <summary>
        /// Works in two passes. The first records the ids of schedules placed on sheets, ignoring
        /// titleblock revision placements. The second emits one row per ViewSchedule, skipping
        /// templates, titleblock revision schedules and internal keynote schedules. The placed-id
        /// set is used for each row's is_placed_on_sheet and is also returned to the caller.
        /// </summary>
        public static (List<Dictionary<string, object>> Records, HashSet<long> PlacedScheduleIds) CollectScheduleGovernanceRecords(Document doc)
        {
            var rows = new List<Dictionary<string, object>> { };
            var placedScheduleIds = new HashSet<long> { };
            if (doc == null) return (rows, placedScheduleIds);
            try
            {
                using (var collector = new FilteredElementCollector(doc))
                {
                    foreach (Element placement in collector.OfClass(typeof(ScheduleSheetInstance)))
                    {
                        try
                        {
                            if (((ScheduleSheetInstance)placement).IsTitleblockRevisionSchedule) continue;
                            var scheduleId = Veltavex.Shared.Revit.Ids.SafeValue(((ScheduleSheetInstance)placement).ScheduleId);
                            // Only positive id values are recorded, so a non-positive value never
                            // marks a schedule as placed.
                            if (scheduleId > 0)
                                placedScheduleIds.Add(scheduleId);
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
            try
            {
                using (var collector = new FilteredElementCollector(doc))
                {
                    foreach (Element element in collector.OfClass(typeof(ViewSchedule)))
                    {
                        try
                        {
                            var schedule = (ViewSchedule)element;
                            if (schedule.IsTemplate || schedule.IsTitleblockRevisionSchedule || schedule.IsInternalKeynoteSchedule) continue;
                            var scheduleIdValue = Veltavex.Shared.Revit.Ids.SafeValue(schedule.Id);
                            // These defaults remain whenever the definition is missing or a read
                            // fails: "Multi-Category", zero counts, itemized true and no grand
                            // totals.
                            var categoryName = "Multi-Category";
                            int fieldCount = 0, hiddenFieldCount = 0, filterCount = 0, sortGroupCount = 0, rowCount = 0;
                            bool isItemized = true, hasGrandTotals = false;
                            using (var definition = schedule.Definition)
                            {
                                if (definition != null)
                                {
                                    try
                                    {
                                        var categoryId = definition.CategoryId;
                                        // A category id value of -1 means the schedule has no
                                        // single category, so it keeps the "Multi-Category" label.
                                        if (categoryId != null && Veltavex.Shared.Revit.Ids.Val(categoryId) != -1L)
                                        {
                                            var category = Category.GetCategory(doc, categoryId);
                                            if (!string.IsNullOrEmpty(category?.Name)) categoryName = category.Name;
                                        }
                                    }
                                    catch (Exception) { }
                                    try
                                    {
                                        // fieldCount is set before the loop. If GetField throws
                                        // partway through, fieldCount keeps the full count while
                                        // hiddenFieldCount holds only the hidden fields seen so
                                        // far.
                                        fieldCount = definition.GetFieldCount();
                                        for (int index = 0; index < fieldCount; index++)
                                        {
                                            using (var field = definition.GetField(index))
                                            {
                                                if (field?.IsHidden == true) hiddenFieldCount++;
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                    // Filter and sort/group counts each have their own try, so a
                                    // failure in one keeps the other's value.
                                    try { filterCount = definition.GetFilterCount(); } catch (Exception) { }
                                    try { sortGroupCount = definition.GetSortGroupFieldCount(); } catch (Exception) { }
                                    // Both flags share one try. If IsItemized throws,
                                    // hasGrandTotals stays false as well.
                                    try { isItemized = definition.IsItemized; hasGrandTotals = definition.ShowGrandTotal; } catch (Exception) { }
                                }
                                try
                                {
                                    using (var tableData = schedule.GetTableData())
                                    {
                                        using (var body = tableData?.GetSectionData(SectionType.Body))
                                        {
                                            int totalRows = body?.NumberOfRows ?? 0;
                                            // Reports one fewer than the body section's row count,
                                            // never below zero. For example, 11 body rows give 10,
                                            // and 0 rows or a missing body give 0.
                                            rowCount = totalRows > 0 ? System.Math.Max(0, totalRows - 1) : 0;
                                        }
                                    }
                                }
                                catch (Exception) { rowCount = 0; }
                                // The keynote/revision and internal flags are always false,
                                // because those schedules were skipped above.
                                rows.Add(new Dictionary<string, object>
                                {
                                    ["schedule_id"] = scheduleIdValue,
                                    ["name"] = schedule.Name ?? "",
                                    ["category_name"] = categoryName,
                                    ["is_keynote_or_revision"] = false,
                                    ["is_internal"] = false,
                                    ["row_count"] = rowCount,
                                    ["field_count"] = fieldCount,
                                    ["hidden_field_count"] = hiddenFieldCount,
                                    ["filter_count"] = filterCount,
                                    ["sort_group_count"] = sortGroupCount,
                                    ["is_itemized"] = isItemized,
                                    ["has_grand_totals"] = hasGrandTotals,
                                    ["is_placed_on_sheet"] = placedScheduleIds.Contains(scheduleIdValue)
                                });
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
            return (rows, placedScheduleIds);
        }

        public static Dictionary<string, object> AuditScheduleGovernance(Document doc)
        {
            var scheduleRecords = CollectScheduleGovernanceRecords(doc);
            // The placed ids are boxed to object for the rules call. The null and 250L arguments
            // are passed through as given.
            return EnterpriseWorksharingRules.AuditSchedules(scheduleRecords.Records, scheduleRecords.PlacedScheduleIds.Cast<object>(), null, 250L);
        }

        private static readonly string[] AssetCategories =
        {
            "OST_MechanicalEquipment",
            "OST_ElectricalEquipment",
            "OST_PlumbingFixtures",
            "OST_Doors"
        };

        private static readonly (string Category, string Hint, double Clearance)[] SpatialCategories =
        {
            ("OST_Walls", "Architecture", 0.0),
            ("OST_Floors", "Architecture", 0.0),
            ("OST_StructuralColumns", "Structure", 0.0),
            ("OST_StructuralFraming", "Structure", 0.0),
            ("OST_DuctCurves", "Mechanical", 0.25),
            ("OST_MechanicalEquipment", "Mechanical", 1.5),
            ("OST_PipeCurves", "Plumbing", 0.25),
            ("OST_PlumbingFixtures", "Plumbing", 0.5),
            ("OST_CableTray", "Electrical", 0.25),
            ("OST_Conduit", "Electrical", 0.15),
            ("OST_ElectricalEquipment", "Electrical", 2.0)
        };

        /// <summary>
        /// Accumulator for AddLength: lengths receive millimetre values, and overrides receive
        /// trimmed text entries.
        /// </summary>
        private struct AssetParameterSnapshot { public List<double> lengths; public List<string> overrides; }

        /// <summary>
        /// Bundles the inputs Discover needs through recursion. categories must hold exact
        /// BuiltInCategory member names.
        /// </summary>
        private struct Context { public Document doc; public Element element; public IEnumerable<string> categories; }

        /// <summary>
        /// Output of Discover. hasSolid records whether any positive-volume solid was seen, and
        /// found maps an element id value to an intersecting element.
        /// </summary>
        private struct Probe { public bool hasSolid; public Dictionary<long, Element> found; }

        private static void AddLength(double? value, string text, ref AssetParameterSnapshot snapshot)
        {
            // Multiplies feet by 304.8 to get millimetres and rounds to 3 places, so 1.5 feet
            // becomes 457.2. Null values and blank text are skipped independently.
            if (value.HasValue) snapshot.lengths.Add(PyText.Round(value.Value * 304.8, 3));
            if (!string.IsNullOrWhiteSpace(text)) snapshot.overrides.Add(text.Trim());
        }

        internal static string Or(string primary, Func<string> fallback)
        {
            // fallback is invoked only when primary is empty. primary must not be null, because
            // its Length is read directly.
            return primary.Length != 0 ? primary : fallback();
        }

        /// <summary>
        /// Searches each positive-volume solid for elements of every category in context.categories
        /// that intersect it, excluding context.element itself. It descends into geometry instances
        /// through their instance geometry. Nothing here catches exceptions, so an unknown category
        /// name makes Enum.Parse throw out to the caller.
        /// </summary>
        private static void Discover(GeometryElement items, ref Context context, ref Probe probe)
        {
            foreach (GeometryObject item in items)
            {
                if (item is Solid solid && solid.Volume > 0)
                {
                    probe.hasSolid = true;
                    using (var filter = new ElementIntersectsSolidFilter(solid))
                    {
                        foreach (string category in context.categories)
                        {
                            using (var collector = new FilteredElementCollector(context.doc))
                            {
                                foreach (Element candidate in collector.OfCategory((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), category)).WhereElementIsNotElementType().WherePasses(filter))
                                {
                                    // Results are keyed by id value, so an element hit by several
                                    // solids or categories is stored once, and the last hit
                                    // overwrites earlier ones.
                                    if (candidate.Id != context.element.Id) probe.found[Veltavex.Shared.Revit.Ids.Val(candidate.Id)] = candidate;
                                }
                            }
                        }
                    }
                }
                else if (item is GeometryInstance instance)
                {
                    using (var nested = instance.GetInstanceGeometry())
                    {
                        if (nested != null) Discover(nested, ref context, ref probe);
                    }
                }
            }
        }

        internal static double BasePointParameter(BasePoint point, BuiltInParameter key)
        {
            using (var value = point.get_Parameter(key))
            {
                // A missing parameter or one without a value returns 0.0, which cannot be told
                // apart from a real zero. The value is returned in internal units without
                // conversion.
                return value != null && value.HasValue ? value.AsDouble() : 0.0;
            }
        }

        internal static Dictionary<string, object> AsDictionary(Dictionary<string, object> row)
        {
            // Returns a new dictionary with the same keys and the same value references, a shallow
            // copy. Keys cannot collide because the source is already a dictionary.
            return row.ToDictionary(p => p.Key, p => p.Value);
        }

        internal static double[] Feet2mm(XYZ v)
        {
            // Converts each component from feet to millimetres, so (1, 2, 0) becomes (304.8,
            // 609.6, 0).
            return new[] { v.X * 304.8, v.Y * 304.8, v.Z * 304.8 };
        }

        /// <summary>
        /// Adds one to the count for the element id stored in the parameter. The parameter is
        /// ignored if it is missing, has no value, or holds an id value of zero or below. For
        /// example, two views both pointing at scope box 7 leave counts[7] equal to 2.
        /// </summary>
        internal static void Count(Dictionary<long, int> counts, Element element, BuiltInParameter key)
        {
            using (var parameter = element.get_Parameter(key))
            {
                if (parameter != null && parameter.HasValue)
                {
                    var identifier = Veltavex.Shared.Revit.Ids.Val(parameter.AsElementId());
                    if (identifier > 0L)
                    {
                        counts.TryGetValue(identifier, out int total);
                        counts[identifier] = total + 1;
                    }
                }
            }
        }
    }
}
