/*
 * Gathers delivery-audit data from a Revit document: CAD imports, design options, revision clouds,
 * sheets for a transmittal, walls for elevation coverage, text notes and dimensions. Each Collect
 * method walks FilteredElementCollector results into lists of string-keyed dictionaries, and the
 * matching Audit method hands those rows to a rules class that builds the summary. Most Collect
 * methods swallow exceptions per element and per pass, so one unreadable element or parameter
 * drops only that row and a failing query yields empty lists rather than an error. Lengths and
 * coordinates are multiplied by 304.8 to turn Revit's internal feet into millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Tools.WallElevations;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static partial class EnterpriseCollectors
{
    /// <summary>
    /// Returns one row per ImportInstance plus the set from DeliverySheetViews, both empty when doc
    /// is null. The set is computed before the scan and returned unchanged so the caller can match
    /// owner views against it.
    /// </summary>
    public static (List<Dictionary<string, object?>> Imports, HashSet<long> DeliverySheets)
        CollectCadImportRecords(Document? doc)
    {
        // Rows are added one at a time, so an exception on one import skips only that import and
        // the rows already built are still returned.
        List<Dictionary<string, object?>> imports = new();
        if (doc == null) return (imports, new HashSet<long>());
        HashSet<long> sheets = DeliverySheetViews(doc);
        try
        {
            using FilteredElementCollector collector = new(doc);
            foreach (ImportInstance import in collector.OfClass(typeof(ImportInstance)).Cast<ImportInstance>())
            {
                try
                {
                    // The display name starts from the element name, or "CAD Import" when that is
                    // empty, and is replaced by the trimmed IMPORT_SYMBOL_NAME text when that
                    // parameter has a non-empty value.
                    string name = string.IsNullOrEmpty(import.Name) ? "CAD Import" : import.Name;
                    Parameter? source = import.get_Parameter(BuiltInParameter.IMPORT_SYMBOL_NAME);
                    if (source?.HasValue == true)
                    {
                        string? text = source.AsString();
                        if (!string.IsNullOrEmpty(text)) { name = text.Trim(); }
                    }
                    // Owner view id 0 stands for no owner view; the name lookup below runs only
                    // for positive ids, so model-wide imports get an empty owner_view_name.
                    long ownerID = Ids.SafeValue(import.OwnerViewId, 0);
                    imports.Add(new Dictionary<string, object?>
                    {
                        ["element_id"] = Ids.SafeValue(import.Id, 0),
                        ["name"] = name,
                        ["is_linked"] = import.IsLinked,
                        ["is_pinned"] = import.Pinned,
                        ["view_specific"] = import.ViewSpecific,
                        ["owner_view_id"] = ownerID,
                        ["owner_view_name"] = ownerID > 0
                            ? doc.GetElement(Ids.Create(ownerID))?.Name ?? "" : "",
                    });
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return (imports, sheets);
    }

    public static Dictionary<string, object?> AuditCadImports(Document? doc)
    {
        var records = CollectCadImportRecords(doc);
        // The sheet id set is cast to object because AuditCad takes an IEnumerable of object.
        return EnterpriseDeliveryRules.AuditCad(records.Imports, records.DeliverySheets.Cast<object>());
    }

    /// <summary>
    /// Resolves the design option id of an element, first from its DesignOption property and then
    /// from the DESIGN_OPTION_ID parameter, and returns 0 when neither gives a value or the
    /// parameter read throws.
    /// </summary>
    static long DeliveryOptionId(Element element)
    {
        long direct = Ids.SafeValue(element.DesignOption?.Id, 0);
        if (direct > 0) return direct;
        try
        {
            Parameter? direct2 = element.get_Parameter(BuiltInParameter.DESIGN_OPTION_ID);
            if (direct2?.HasValue == true) return Ids.SafeValue(direct2.AsElementId(), 0);
        }
        catch (Exception) { }
        return 0;
    }

    /// <summary>
    /// Counts non-type elements per design option id, with one dictionary entry per distinct id and
    /// each count starting at 0. Elements whose option id is not a key are ignored, so ids resolved
    /// as 0 are never counted unless 0 is passed in.
    /// </summary>
    static Dictionary<long, int> DeliveryOptionCounts(Document doc, IEnumerable<long> source)
    {
        Dictionary<long, int> counts = source.Distinct().ToDictionary(id => id, _ => 0);
        if (counts.Count == 0) return counts;
        // With a single id the count comes straight from an ElementDesignOptionFilter query; if
        // that throws, control falls through to the general path below, which recounts the same
        // id.
        if (counts.Count == 1)
        {
            long id = counts.Keys.First();
            try
            {
                using ElementDesignOptionFilter? filter = new(Ids.Create(id));
                using FilteredElementCollector collector = new(doc);
                counts[id] = collector
                    .WherePasses(filter)
                    .WhereElementIsNotElementType()
                    .GetElementCount();
                return counts;
            }
            catch (Exception) { }
        }

        // For several ids the filters are chained into nested LogicalOrFilters, e.g. ids A, B, C
        // give Or(Or(A, B), C). Every filter and every intermediate Or is kept in filters so each
        // can be disposed afterwards.
        List<ElementFilter> filters = new();
        ElementFilter? combined = null;
        try
        {
            foreach (long id in counts.Keys)
            {
                ElementDesignOptionFilter filter = new(Ids.Create(id));
                filters.Add(filter);
                if (combined == null) combined = filter;
                else
                {
                    combined = new LogicalOrFilter(combined, filter);
                    filters.Add(combined);
                }
            }
        }
        catch (Exception) { combined = null; }
        try
        {
            using FilteredElementCollector collector = new(doc);
            if (combined != null) collector.WherePasses(combined);
            foreach (Element element in collector.WhereElementIsNotElementType())
            {
                long option = DeliveryOptionId(element);
                if (counts.ContainsKey(option)) counts[option]++;
            }
        }
        catch (Exception) { }
        finally
        {
            // Disposal runs from the last filter back to the first, so each LogicalOrFilter is
            // released before the filters it wraps.
            for (int index = filters.Count - 1; index >= 0; index--) filters[index].Dispose();
        }
        return counts;
    }

    /// <summary>
    /// Returns rows for option sets, for options, and for views locked to an option. Options are
    /// grouped by their OPTION_SET_ID, element counts are filled in afterwards, and views are
    /// matched back to the option rows by id.
    /// </summary>
    public static (List<Dictionary<string, object?>> Sets, List<Dictionary<string, object?>> Options, List<Dictionary<string, object?>> Views)
        CollectDesignOptionRecords(Document? doc)
    {
        List<Dictionary<string, object?>> sets = new();
        List<Dictionary<string, object?>> options = new();
        List<Dictionary<string, object?>> views = new();
        if (doc == null) return (sets, options, views);
        Dictionary<long, List<long>> setOptions = new();
        Dictionary<long, Dictionary<string, object?>> optionRows = new();
        try
        {
            using FilteredElementCollector collector = new(doc);
            foreach (DesignOption option in collector.OfClass(typeof(DesignOption)).Cast<DesignOption>())
            {
                try
                {
                    long optionID = Ids.SafeValue(option.Id, 0);
                    Parameter? set = option.get_Parameter(BuiltInParameter.OPTION_SET_ID);
                    // Options with no readable set id get set_id 0 and are left out of the set
                    // grouping.
                    long setID = set?.HasValue == true ? Ids.SafeValue(set.AsElementId(), 0) : 0;
                    if (setID > 0)
                    {
                        if (!setOptions.TryGetValue(setID, out List<long>? members))
                            setOptions[setID] = members = new List<long>();
                        members.Add(optionID);
                    }
                    Dictionary<string, object?> item = new()
                    {
                        ["option_id"] = optionID,
                        ["set_id"] = setID,
                        ["name"] = string.IsNullOrEmpty(option.Name) ? "Design Option" : option.Name,
                        ["is_primary"] = option.IsPrimary,
                        ["element_count"] = 0,
                    };
                    options.Add(item);
                    // optionRows holds the same dictionary objects as the options list, so writing
                    // element_count through optionRows below also updates the returned option
                    // rows. Options with id 0 stay in the list but keep element_count 0.
                    if (optionID > 0) optionRows[optionID] = item;
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        Dictionary<long, int> counts = DeliveryOptionCounts(doc, optionRows.Keys);
        foreach (KeyValuePair<long, Dictionary<string, object?>> item in optionRows)
            item.Value["element_count"] = counts[item.Key];
        foreach (KeyValuePair<long, List<long>> pair in setOptions)
        {
            // The set name falls back to "Option Set " plus the numeric id, e.g. "Option Set
            // 12345", when the set element is missing, has no name or the lookup throws.
            string name = "Option Set " + pair.Key;
            try
            {
                Element? setElement = doc.GetElement(Ids.Create(pair.Key));
                if (!string.IsNullOrEmpty(setElement?.Name)) name = setElement!.Name;
            }
            catch (Exception) { }
            sets.Add(new Dictionary<string, object?>
            {
                ["set_id"] = pair.Key,
                ["name"] = name,
                ["option_count"] = pair.Value.Count,
            });
        }

        // The view scan runs only when at least one option row exists, since a view can be
        // recorded only if its locked option id is a key of optionRows.
        if (optionRows.Count > 0)
        {
            HashSet<long> deliverySheets = DeliverySheetViews(doc);
            try
            {
                using FilteredElementCollector collector = new(doc);
                foreach (View view in collector.OfClass(typeof(View)).Cast<View>())
                {
                    try
                    {
                        if (view.IsTemplate) continue;
                        Parameter? locked = view.get_Parameter(BuiltInParameter.VIEW_DESIGN_OPTION);
                        // Views without a VIEW_DESIGN_OPTION value, or whose value is not a known
                        // option id, are skipped; the option name and primary flag are copied from
                        // the matched option row.
                        if (locked?.HasValue != true) continue;
                        long optionID = Ids.SafeValue(locked.AsElementId(), 0);
                        if (!optionRows.TryGetValue(optionID, out Dictionary<string, object?>? option)) continue;
                        long viewID = Ids.SafeValue(view.Id, 0);
                        views.Add(new Dictionary<string, object?>
                        {
                            ["view_id"] = viewID,
                            ["name"] = string.IsNullOrEmpty(view.Name) ? "View" : view.Name,
                            ["is_placed_on_sheet"] = deliverySheets.Contains(viewID),
                            ["locked_option_id"] = optionID,
                            ["locked_option_name"] = option["name"],
                            ["locked_option_is_primary"] = option["is_primary"],
                        });
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
        return (sets, options, views);
    }

    public static Dictionary<string, object?> AuditDesignOptions(Document? doc)
    {
        var records = CollectDesignOptionRecords(doc);
        return EnterpriseDeliveryRules.AuditOptions(records.Sets, records.Options, records.Views);
    }

    /// <summary>
    /// Reads a parameter as trimmed text. When AsString is empty and valueStringFallback is set,
    /// AsValueString is tried next. Blank, missing or throwing parameters all return fallback.
    /// </summary>
    static string DeliveryText(
        Element element,
        BuiltInParameter bip,
        string fallback = "",
        bool valueStringFallback = false)
    {
        try
        {
            Parameter? parameter = element.get_Parameter(bip);
            if (parameter?.HasValue == true)
            {
                string? text = parameter.AsString();
                if (string.IsNullOrEmpty(text) && valueStringFallback)
                    text = parameter.AsValueString();
                if (!string.IsNullOrWhiteSpace(text)) return text!.Trim();
            }
        }
        catch (Exception) { }
        return fallback;
    }

    /// <summary>
    /// Returns normalised revision rows and up to maxClouds revision cloud rows. A negative
    /// maxClouds instead drops that many clouds from the end of the list.
    /// </summary>
    public static (List<Dictionary<string, object?>> Revisions, List<Dictionary<string, object?>> Clouds)
        CollectRevisionCloudRecords(Document? doc, int maxClouds = 300)
    {
        List<Dictionary<string, object?>> revisions = new();
        List<Dictionary<string, object?>> clouds = new();
        if (doc == null) return (revisions, clouds);
        try
        {
            // Every ViewSheet id is added to the set from DeliverySheetViews, so a cloud drawn
            // directly on a sheet also counts as on a sheet.
            HashSet<long> deliverySheets = DeliverySheetViews(doc);
            try
            {
                using FilteredElementCollector sheets = new(doc);
                foreach (Element sheet in sheets.OfClass(typeof(ViewSheet)))
                {
                    long sheetID = Ids.SafeValue(sheet.Id, 0);
                    if (sheetID > 0) deliverySheets.Add(sheetID);
                }
            }
            catch (Exception) { }
            // Issued state is recorded per revision id so each cloud row can report whether its
            // revision is issued without reading the Revision element again.
            Dictionary<long, bool> revisionIssued = new();
            using (FilteredElementCollector revisionCollector = new(doc))
            {
                foreach (Revision revision in revisionCollector.OfClass(typeof(Revision)).Cast<Revision>())
                {
                    try
                    {
                        long revisionID = Ids.SafeValue(revision.Id, 0);
                        revisionIssued[revisionID] = revision.Issued;
                        revisions.Add(EnterpriseDeliveryRules.NormalizeRevision(new Dictionary<string, object?>
                        {
                            ["revision_id"] = revisionID,
                            ["sequence_number"] = revision.SequenceNumber,
                            ["description"] = revision.Description,
                            ["revision_date"] = revision.RevisionDate,
                            ["issued"] = revision.Issued,
                            ["issued_to"] = revision.IssuedTo,
                            ["issued_by"] = revision.IssuedBy,
                        }));
                    }
                    catch (Exception) { }
                }
            }
            using FilteredElementCollector collector = new(doc);
            List<RevisionCloud> cloudElements = collector.OfClass(typeof(RevisionCloud))
                .WhereElementIsNotElementType()
                .Cast<RevisionCloud>()
                .ToList();
            // Examples: maxClouds 300 with 120 clouds takes 120; maxClouds -100 with 500 clouds
            // takes 400; maxClouds -100 with 50 clouds takes 0.
            int takeCount = maxClouds < 0
                ? Math.Max(0, cloudElements.Count + maxClouds)
                : Math.Min(maxClouds, cloudElements.Count);
            foreach (RevisionCloud cloud in cloudElements.Take(takeCount))
            {
                try
                {
                    long cloudID = Ids.SafeValue(cloud.Id, 0);
                    long revisionID = Ids.SafeValue(cloud.RevisionId, 0);
                    long ownerID = Ids.SafeValue(cloud.OwnerViewId, 0);
                    clouds.Add(EnterpriseDeliveryRules.NormalizeCloud(new Dictionary<string, object?>
                    {
                        ["cloud_id"] = cloudID,
                        ["revision_id"] = revisionID,
                        ["owner_view_id"] = ownerID,
                        ["owner_view_name"] = ownerID > 0
                            ? doc.GetElement(cloud.OwnerViewId)?.Name ?? "" : "",
                        ["is_on_sheet"] = deliverySheets.Contains(ownerID),
                        ["comments"] = DeliveryText(cloud, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "", valueStringFallback: false),
                        ["mark"] = DeliveryText(cloud, BuiltInParameter.ALL_MODEL_MARK, "", valueStringFallback: false),
                        ["revision_issued"] = revisionIssued.TryGetValue(revisionID, out bool issued) && issued,
                    }));
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return (revisions, clouds);
    }

    public static Dictionary<string, object?> AuditRevisionClouds(Document? doc)
    {
        // Reads clouds with the default limit of 300.
        var inventory = CollectRevisionCloudRecords(doc);
        return EnterpriseDeliveryRules.AuditRevisions(inventory.Revisions, inventory.Clouds);
    }

    /// <summary>
    /// Returns one row per non-placeholder sheet, with parameter-based fallbacks for each
    /// title-block field. Unlike the other collectors, an exception from the collector query itself
    /// is not caught here.
    /// </summary>
    public static List<Dictionary<string, object?>> CollectTransmittalRecords(Document? doc)
    {
        var sheets = new List<Dictionary<string, object?>>();
        if (doc == null) return sheets;
        using FilteredElementCollector collector = new(doc);
        foreach (ViewSheet sheet in collector
                     .OfClass(typeof(ViewSheet))
                     .WhereElementIsNotElementType()
                     .Cast<ViewSheet>())
        {
            try
            {
                if (sheet.IsPlaceholder) continue;
                // A sheet counts as scheduled unless SHEET_SCHEDULED holds 0, so a missing or
                // unreadable parameter leaves it included.
                bool scheduled = true;
                int viewports = 0;
                try
                {
                    Parameter? include = sheet.get_Parameter(BuiltInParameter.SHEET_SCHEDULED);
                    if (include?.HasValue == true) scheduled = include.AsInteger() != 0;
                }
                catch (Exception) { }
                // The viewport count stays 0 when GetAllViewports returns null or throws.
                try { viewports = sheet.GetAllViewports()?.Count ?? 0; } catch (Exception) { }
                sheets.Add(new Dictionary<string, object?>
                {
                    ["sheet_id"] = Ids.Value(sheet.Id),
                    ["sheet_number"] = string.IsNullOrEmpty(sheet.SheetNumber)
                        ? DeliveryText(sheet, BuiltInParameter.SHEET_NUMBER, "UNNUMBERED", true)
                        : sheet.SheetNumber,
                    ["sheet_name"] = string.IsNullOrEmpty(sheet.Name)
                        ? DeliveryText(sheet, BuiltInParameter.SHEET_NAME, "", true)
                        : sheet.Name,
                    ["current_revision"] = DeliveryText(sheet, BuiltInParameter.SHEET_CURRENT_REVISION, "-", true),
                    ["issue_date"] = DeliveryText(sheet, BuiltInParameter.SHEET_ISSUE_DATE, "", true),
                    ["drawn_by"] = DeliveryText(sheet, BuiltInParameter.SHEET_DRAWN_BY, "", true),
                    ["checked_by"] = DeliveryText(sheet, BuiltInParameter.SHEET_CHECKED_BY, "", true),
                    ["viewport_count"] = viewports,
                    ["is_scheduled"] = scheduled,
                });
            }
            catch (Exception) { }
        }
        return sheets;
    }

    public static Dictionary<string, object?> AuditTransmittal(Document? doc)
    {
        List<Dictionary<string, object?>> sheets = CollectTransmittalRecords(doc);
        return EnterpriseDeliveryRules.SummarizeTransmittal(sheets);
    }

    /// <summary>
    /// Builds one candidate row per wall, containing its size, midpoint, facing direction and
    /// whether an elevation already covers it, and passes the list to the wall elevation planner.
    /// </summary>
    public static Dictionary<string, object?> AuditWallElevations(Document? doc)
    {
        // ElevationViewIndex is built once from the document and queried per wall with
        // HasForWall(wall, false).
        ElevationViewIndex coverage = new(doc, null);
        using FilteredElementCollector collector = new(doc);
        List<Dictionary<string, object?>> candidates = new();
        foreach (Wall wall in collector.OfClass(typeof(Wall)).WhereElementIsNotElementType().Cast<Wall>())
        {
            Parameter? markParameter = wall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            Parameter? heightParameter = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            // Walls without a location curve keep zero length and midpoint, a normal of (0, 1),
            // and are not marked curved.
            double lengthMm = 0;
            double midpointX = 0;
            double midpointY = 0;
            double normalX = 0;
            double normalY = 1;
            bool curved = false;
            using Autodesk.Revit.DB.Curve? curve = (wall.Location as LocationCurve)?.Curve;
            if (curve != null)
            {
                // Length in mm is the curve length in feet times 304.8, e.g. 10 ft gives 3048 mm;
                // any curve that is not a Line is flagged curved.
                lengthMm = curve.Length * 304.8;
                curved = curve is not Autodesk.Revit.DB.Line;
                XYZ start = curve.GetEndPoint(0);
                XYZ end = curve.GetEndPoint(1);
                // The midpoint is the average of the two end points, not the midpoint along an
                // arc, so for a curved wall it lies on the chord.
                midpointX = 0.5 * (start.X + end.X) * 304.8;
                midpointY = 0.5 * (start.Y + end.Y) * 304.8;
                // The normal turns the start-to-end vector a quarter turn clockwise in plan, (dx,
                // dy) to (dy, -dx), and is left in feet and unnormalised. For a wall from (0, 0)
                // to (10, 0) it is (0, -10).
                normalX = end.Y - start.Y;
                normalY = -(end.X - start.X);
            }
            candidates.Add(new Dictionary<string, object?>
            {
                ["wall_id"] = Ids.Val(wall.Id, -1),
                ["wall_name"] = string.IsNullOrEmpty(wall.Name) ? "Wall" : wall.Name,
                ["wall_mark"] = markParameter?.HasValue == true
                    ? (markParameter.AsString() ?? "").Trim() : "",
                ["level_name"] = (doc.GetElement(wall.LevelId) as Level)?.Name ?? "Unassigned",
                ["length_mm"] = PyText.Round(lengthMm, 1),
                ["height_mm"] = PyText.Round(
                    heightParameter?.HasValue == true
                        ? heightParameter.AsDouble() * 304.8 : 3000.0, 1),
                ["has_location_curve"] = curve != null,
                ["is_curved"] = curved,
                ["has_owned_elevation"] = coverage.HasForWall(wall, false),
                ["mid_x_mm"] = PyText.Round(midpointX, 1),
                ["mid_y_mm"] = PyText.Round(midpointY, 1),
                ["normal_x"] = normalX,
                ["normal_y"] = normalY,
            });
        }
        return Veltavex.Tools.WallElevations.WallElevationPlannerRules.SummarizeWallElevationPlan(
            candidates, -400, 300, 300, 250, 10);
    }

    /// <summary>
    /// Collects every text note with its id, text (empty when null) and owner view id, and passes
    /// them to EnterpriseDraftingRules.Typography with "all_caps" and the tr-TR culture name.
    /// </summary>
    public static Dictionary<string, object?> AuditTypography(Document? doc)
    {
        using FilteredElementCollector collector = new(doc);
        // The Select is deferred, so it runs when Typography enumerates it, before the using
        // declaration disposes the collector at method exit.
        IEnumerable<Dictionary<string, object?>> checks = collector
            .OfCategory(BuiltInCategory.OST_TextNotes)
            .WhereElementIsNotElementType()
            .Cast<TextNote>()
            .Select(note => new Dictionary<string, object?>
            {
                ["note_id"] = Ids.Val(note.Id, -1),
                ["text"] = note.Text ?? "",
                ["view_id"] = Ids.Val(note.OwnerViewId, -1),
            });
        return EnterpriseDraftingRules.Typography(checks, "all_caps", "tr-TR");
    }

    /// <summary>
    /// Builds one row per dimension, listing segment lengths in mm and any non-blank override
    /// texts, and passes the rows to EnterpriseDraftingRules.Dimensions.
    /// </summary>
    public static Dictionary<string, object?> AuditDimensionChains(Document? doc)
    {
        using FilteredElementCollector collector = new(doc);
        List<Dictionary<string, object?>> dimensions = new();
        foreach (Autodesk.Revit.DB.Dimension? dimension in collector
                     .OfClass(typeof(Autodesk.Revit.DB.Dimension))
                     .WhereElementIsNotElementType()
                     .Cast<Autodesk.Revit.DB.Dimension>())
        {
            List<double> lengths = new();
            List<string> overrides = new();
            using DimensionSegmentArray? segments = dimension.Segments;
            // Multi-segment dimensions contribute one length and override per segment. When there
            // are no segments, the dimension's own Value and ValueOverride are used, so that row
            // has at most one length.
            if (segments != null && segments.Size > 0)
            {
                foreach (DimensionSegment segment in segments)
                {
                    // Each segment is disposed in finally, so it is released even when reading its
                    // value throws.
                    try { Append(segment.Value, segment.ValueOverride); }
                    finally { segment.Dispose(); }
                }
            }
            else Append(dimension.Value, dimension.ValueOverride);
            dimensions.Add(new Dictionary<string, object?>
            {
                ["dimension_id"] = Ids.Val(dimension.Id, -1),
                ["view_id"] = Ids.Val(dimension.OwnerViewId, -1),
                ["dimension_name"] = string.IsNullOrEmpty(dimension.Name)
                    ? "Dimension" : dimension.Name,
                ["segment_lengths_mm"] = lengths,
                ["override_texts"] = overrides,
            });

            // Append adds to the lists of the current dimension. A null value adds no length, and
            // a blank override adds no text, so the two lists can differ in length.
            void Append(double? value, string? replacement)
            {
                if (value.HasValue) lengths.Add(value.Value * 304.8);
                if (!string.IsNullOrWhiteSpace(replacement)) overrides.Add(replacement!);
            }
        }
        // The thresholds 5 and 0.15 are passed to the rules unchanged.
        return EnterpriseDraftingRules.Dimensions(dimensions, 5, 0.15);
    }

}
