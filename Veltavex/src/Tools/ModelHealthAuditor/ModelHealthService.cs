/*
 * Turns a Revit document into a model health audit: one summary dictionary holding the findings,
 * the warning records and several axis-based scores. CollectAndAuditModelHealth drives the run. It
 * gathers room, wall and plan-view inventories, then pulls live warnings through
 * ExtractLiveWarningRecordsWithGeometry, which samples element geometry with
 * ExtractElementGeometrySnapshot. It hands all of these to ModelHealthRules for scoring and
 * grouping, and finally appends the eight-axis metrics. Progress and cancel callbacks are threaded
 * through each stage, and every Revit query runs against the one document passed in.
 * BuildHealthFindingPreviewItem is a separate entry point that reuses the snapshot extraction to
 * turn a single finding into a preview payload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Architecture;
using Veltavex.Tools.UnderlayViewPrep;

namespace Veltavex.Tools.ModelHealthAuditor {
    /// <summary>
    /// Stateless service: every method works only on its arguments and the document, and lengths,
    /// elevations and coordinates leave it in millimetres.
    /// </summary>
    public static class ModelHealthService {
        // Converts a document finding into an enriched preview payload
        // with geometry snapshots of up to four of its elements.
        public static Dictionary<string, object> BuildHealthFindingPreviewItem(
            Document document,
            Dictionary<string, object> finding
        ) {
            // A finding that already carries a preview archetype and element ids is returned as a
            // shallow copy, untouched. CollectAndAuditModelHealth copies preview_archetype and
            // element_ids onto matched warning findings, so such findings take this branch.
            if (
                finding.TryGetValue("preview_archetype", out var preview) && PyText.Truthy(preview)
                && finding.TryGetValue("element_ids", out var ids) && PyText.Truthy(ids)
            ) {
                return new Dictionary<string, object>(finding);
            }

            // Ids are taken from the first key present, in the order element_ids, all_element_ids,
            // element_id, and a lone element_id is wrapped in a one-item array. A key that is
            // present but holds null wins the lookup anyway, and the result is an empty id list.
            var elementIds = finding.TryGetValue("element_ids", out var idsValue)
                ? idsValue
                : finding.TryGetValue("all_element_ids", out var allIdsValue)
                    ? allIdsValue
                    : finding.TryGetValue("element_id", out var singleIdValue)
                        ? new object[] { singleIdValue }
                        : null;

            var actualIds = new List<long>();
            // Null entries are dropped and duplicates are removed after conversion, so the list
            // keeps first-seen order.
            if (elementIds is IEnumerable enumerable) {
                actualIds = enumerable.Cast<object>()
                    .Where(x => x != null)
                    .Select(Veltavex.Shared.Revit.Ids.Value)
                    .Distinct()
                    .ToList();
            }

            // The detail text falls back from detail to description to status, taking the first
            // one that is non-empty.
            var category = Text(finding, "category");
            var detail = Text(finding, "detail");
            if (detail.Length == 0) {
                detail = Text(finding, "description");
            }
            if (detail.Length == 0) {
                detail = Text(finding, "status");
            }

            // The category is matched by substring, checked in the order Rooms, Walls,
            // Views/Underlays. For example, "Rooms & Walls" gets the room sentence, while
            // "Documentation & Tags" falls to the plain detail text.
            string description;
            if (category.Contains("Rooms")) {
                description = $"Room is not in a properly enclosed region. ({detail})";
            } else if (category.Contains("Walls")) {
                description = $"Wall is slightly off axis and micro fragment detected. ({detail})";
            } else if (category.Contains("Views") || category.Contains("Underlays")) {
                description = $"Plan view has active underlay level enabled. ({detail})";
            } else {
                description = detail;
            }

            // The categories and labels arrays each hold a single entry taken from the finding,
            // not one entry per element.
            var preserved = new Dictionary<string, object> {
                ["description"] = description,
                ["element_ids"] = actualIds,
                ["categories"] = new[] { category },
                ["element_labels"] = new[] { Text(finding, "label") }
            };

            // At most four elements are snapshotted. Ids that no longer resolve to an element
            // yield null and are filtered out.
            var snapshots = actualIds
                .Take(4)
                .Select(eid => ExtractElementGeometrySnapshot(document, eid))
                .Where(s => s != null)
                .Cast<Dictionary<string, object>>()
                .ToList();
            // Only snapshots that have both box corners become geometries, and each is copied so
            // the returned payload does not share dictionaries with the snapshot list.
            var geometries = snapshots
                .Where(s => s.ContainsKey("bbox_min") && s.ContainsKey("bbox_max"))
                .Select(s => new Dictionary<string, object>(s))
                .ToList();
            preserved["element_geometries"] = geometries;

            // The union box is built axis by axis from the minima and maxima. For example, boxes
            // with X spans 0..100 and 50..300 give bbox_min X 0 and bbox_max X 300. The level name
            // comes from the first geometry only.
            if (geometries.Count > 0) {
                preserved["bbox_min"] = Enumerable.Range(0, 3)
                    .Select(axis => geometries.Min(g => ((double[])g["bbox_min"])[axis]))
                    .ToArray();
                preserved["bbox_max"] = Enumerable.Range(0, 3)
                    .Select(axis => geometries.Max(g => ((double[])g["bbox_max"])[axis]))
                    .ToArray();
                preserved["level_name"] = geometries[0]["level_name"];
            }

            // The payload has no warning_index or severity of its own;
            // ModelHealthRules.EnrichWarningRecord adds whatever further fields the preview needs.
            return ModelHealthRules.EnrichWarningRecord(preserved);
        }

        /// <summary>
        /// A missing key yields an empty string, so the callers' Length checks work without null
        /// tests.
        /// </summary>
        private static string Text(Dictionary<string, object> row, string key) {
            return row.TryGetValue(key, out var value) ? TurkishText.ToUnicode(value, true) : "";
        }

        /// <summary>
        /// The default is one decimal place. The rounding mode is the one PyText.Round uses.
        /// </summary>
        private static double Round(double value, int digits = 1) {
            return PyText.Round(value, digits);
        }

        /// <summary>
        /// Revit internal lengths are in feet, so each coordinate is multiplied by 304.8 to give
        /// millimetres and rounded to 0.1 mm. For example, X = 1.0 ft becomes 304.8.
        /// </summary>
        private static double[] Point(XYZ p) {
            return new[] { Round(p.X * 304.8, 1), Round(p.Y * 304.8, 1), Round(p.Z * 304.8, 1) };
        }

        /// <summary>
        /// Returns null when the id does not resolve to an element. Otherwise every key except the
        /// box corners is always present, with 0 or "" when a value could not be read.
        /// </summary>
        public static Dictionary<string, object> ExtractElementGeometrySnapshot(Document document, long id) {
            var el = document.GetElement(Veltavex.Shared.Revit.Ids.Create(id));
            if (el == null) {
                return null;
            }

            // Elements without a category are labelled "Model Elements", the same fallback the
            // lightweight warning records use.
            var category = el.Category?.Name ?? "Model Elements";
            var name = el.Name ?? "";
            var levelName = "";
            var worksetName = "";
            var creator = "";
            var lastChangedBy = "";
            double levelElevation = 0;
            double skewDy = 0, snappedAngle = 0, length = 0;

            // Level
            if (Veltavex.Shared.Revit.Ids.Val(el.LevelId) > 0) {
                // The level is read only when LevelId holds a positive id and resolves to a Level.
                // Otherwise the name stays "" and the elevation stays 0.
                if (document.GetElement(el.LevelId) is Level lvl) {
                    levelName = lvl.Name;
                    levelElevation = Round(lvl.Elevation * 304.8, 1);
                }
            }

            // Bounding Box
            double[] bboxMin = null;
            double[] bboxMax = null;
            // The active-view bounding box is tried first and the model box second. When both are
            // null, bbox_min and bbox_max are left out of the payload.
            using (var bbox = el.get_BoundingBox(document.ActiveView) ?? el.get_BoundingBox(null)) {
                if (bbox != null) {
                    bboxMin = Point(bbox.Min);
                    bboxMax = Point(bbox.Max);
                }
            }

            // Skew / Angle for walls and lines
            if (el.Location is LocationCurve curveLoc) {
                using (var curve = curveLoc.Curve) {
                    // Unbound curves have no end points to measure, so they keep length 0 and no
                    // skew.
                    if (curve.IsBound) {
                        var p1 = curve.GetEndPoint(0);
                        var p2 = curve.GetEndPoint(1);
                        double dx = (p2.X - p1.X) * 304.8;
                        double dy = (p2.Y - p1.Y) * 304.8;
                        length = Round(Math.Sqrt(dx * dx + dy * dy), 1);
                        // Curves of 1 mm or less in plan skip the angle test, because their
                        // direction is not meaningful.
                        if (length > 1.0) {
                            double angleDeg = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                            // The plan angle from Atan2 lies between -180 and 180 degrees and is
                            // snapped to the nearest multiple of 45. Skew is the absolute gap to
                            // that multiple, so it never exceeds 22.5 degrees.
                            double snapped = Round(angleDeg / 45.0, 0) * 45.0;
                            double skew = Math.Abs(angleDeg - snapped);
                            // Only near-miss skews between 0.001 and 5 degrees are reported. For
                            // dx = 1000 and dy = 50 mm: length ≈ 1001.2, angle ≈ 2.862°, snapped
                            // 0, so angle_deg = 2.862 and skew_dy_mm ≈ 1001.2 × sin 2.862° ≈ 50.0.
                            // Larger skews keep both values at 0.
                            if (skew > 0.001 && skew <= 5.0) {
                                snappedAngle = Round(skew, 3);
                                skewDy = Round(length * Math.Sin(skew * Math.PI / 180.0), 1);
                            }
                        }
                    }
                }
            }

            // Workset & Creator
            if (document.IsWorkshared) {
                // Worksets, creator and last-changed-by exist only in workshared documents. In
                // other documents these fields stay "".
                using (var table = document.GetWorksetTable()) {
                    using (var ws = table.GetWorkset(el.WorksetId)) {
                        worksetName = ws?.Name ?? "";
                        using (var info = WorksharingUtils.GetWorksharingTooltipInfo(document, el.Id)) {
                            creator = info?.Creator ?? "";
                            lastChangedBy = info?.LastChangedBy ?? "";
                        }
                    }
                }
            }

            // The label is "Category #id", or "Category (name) #id" when the element has a name.
            // Names longer than 22 characters are cut to 22 and followed by "..".
            string label = $"{category} #{id.ToString(CultureInfo.InvariantCulture)}";
            if (name.Length > 0) {
                label = $"{category} ({(name.Length > 22 ? name.Substring(0, 22) + ".." : name)}) #{id.ToString(CultureInfo.InvariantCulture)}";
            }

            var payload = new Dictionary<string, object> {
                ["element_id"] = id,
                ["category"] = category,
                ["name"] = name,
                ["label"] = label,
                ["level_name"] = levelName,
                ["level_elevation_mm"] = levelElevation,
                ["workset_name"] = worksetName,
                ["creator"] = creator,
                ["last_changed_by"] = lastChangedBy,
                ["skew_dy_mm"] = skewDy,
                ["angle_deg"] = snappedAngle,
                ["length_mm"] = length
            };

            // The corners are added only as a pair. Callers detect geometry by testing for both
            // keys.
            if (bboxMin != null && bboxMax != null) {
                payload["bbox_min"] = bboxMin;
                payload["bbox_max"] = bboxMax;
            }

            return payload;
        }

        // Returns warning records with element metadata and bounding-box
        // geometry coordinates.
        // Must execute in Revit API context because Document.GetWarnings() is API-only.
        public static List<Dictionary<string, object>> ExtractLiveWarningRecordsWithGeometry(
            Document document,
            IEnumerable<FailureMessage> warnings = null,
            int maxWarnings = 500,
            Action<int, int, string> progress = null,
            bool includeRemainingWithoutGeometry = true,
            Action checkCancel = null
        ) {
            // Both the live warning list and element lookups need a valid document, so a null or
            // closed one is rejected before any work starts.
            if (document == null || !document.IsValidObject) {
                throw new ArgumentException("An active Revit document is required.", nameof(document));
            }

            // Passing a warnings sequence lets the caller audit a chosen subset. When none is
            // given, every current document warning is read.
            var allWarnings = (warnings ?? document.GetWarnings()).ToList();
            // A zero or negative maxWarnings removes the cap, so every warning is sampled for
            // geometry.
            int limit = maxWarnings <= 0 ? int.MaxValue : maxWarnings;
            // With includeRemainingWithoutGeometry, every warning is visited and those past the
            // limit get lightweight records. Without it, the list is simply cut to the limit.
            var candidates = includeRemainingWithoutGeometry
                ? allWarnings
                : allWarnings.Take(limit).ToList();

            var results = new List<Dictionary<string, object>>();
            // The progress total counts only the warnings that get geometry, and it is at least 1
            // so the progress fraction never divides by zero.
            int totalWithWork = Math.Max(1, Math.Min(candidates.Count, limit));

            int index = -1;
            foreach (var warning in candidates) {
                index++;
                // Geometry is decided by position in the original list. For example, with 1000
                // warnings and a limit of 300, indexes 0–299 are sampled and 300–999 are
                // lightweight. A skipped warning inside the first 300 still uses up a slot.
                bool hasGeometry = index < limit;

                if (hasGeometry) {
                    // Cancel checks and progress reports happen on the first warning and then
                    // every 15th, so warnings 0, 15, 30… are reported as 1/300, 16/300 and so on.
                    if (index == 0 || index % 15 == 0) {
                        checkCancel?.Invoke();
                        if (progress != null) {
                            progress(
                                Math.Min(index + 1, totalWithWork),
                                totalWithWork,
                                $"Uyarı geometrileri analiz ediliyor ({Math.Min(index + 1, totalWithWork)}/{totalWithWork})..."
                            );
                        }
                    }
                } else {
                    // Lightweight records are cheap, so cancellation is checked only every 50th
                    // warning.
                    if (index % 50 == 0) {
                        checkCancel?.Invoke();
                    }
                }

                // Combine both failing element IDs AND additional elements (e.g. duplicated marks, skew walls)
                var allIds = warning.GetFailingElements().Concat(warning.GetAdditionalElements());
                // Failing and additional elements are merged, ids that are not positive are
                // dropped, and duplicates are removed while keeping the order, so element_id is
                // the first failing element.
                List<long> elementIds = allIds
                    .Select(id => Veltavex.Shared.Revit.Ids.Val(id))
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();

                // A warning with no usable element id produces no record. Because index has
                // already advanced, warning_index values can have gaps.
                if (elementIds.Count == 0) {
                    continue;
                }

                // The lightweight record carries the same keys as a sampled one, so consumers need
                // no key checks, and geometry_sampled is false.
                if (!hasGeometry) {
                    var unresolvedCategories = new List<string>();
                    var unresolvedLabels = new List<string>();
                    string unresolvedLevelName = "";

                    // Up to four elements give categories and plain "Category #id" labels, with no
                    // name and no bounding box. Ids that cannot be found are skipped, so the lists
                    // may be shorter than element_ids.
                    foreach (long eid in elementIds.Take(4)) {
                        var tel = document.GetElement(Veltavex.Shared.Revit.Ids.Create(eid));
                        if (tel == null) {
                            continue;
                        }

                        string cat = tel.Category?.Name ?? "Model Elements";
                        unresolvedCategories.Add(cat);
                        unresolvedLabels.Add($"{cat} #{eid.ToString(CultureInfo.InvariantCulture)}");

                        // The level name comes from the first of those elements that has a
                        // resolvable level. Later elements do not replace it.
                        if (unresolvedLevelName.Length == 0 && Veltavex.Shared.Revit.Ids.Val(tel.LevelId) > 0) {
                            if (document.GetElement(tel.LevelId) is Level lvl) {
                                unresolvedLevelName = TurkishText.ToUnicode(lvl.Name ?? "", true);
                            }
                        }
                    }

                    // The level elevation is fixed at 0.0 here, even when a level name was found.
                    results.Add(new Dictionary<string, object> {
                        ["warning_index"] = index,
                        ["element_id"] = elementIds[0],
                        ["element_ids"] = elementIds,
                        ["description"] = warning.GetDescriptionText(),
                        ["categories"] = unresolvedCategories,
                        ["element_labels"] = unresolvedLabels,
                        ["worksets"] = new List<string>(),
                        ["workset_name"] = "",
                        ["creator"] = "",
                        ["last_changed_by"] = "",
                        ["element_metadata"] = new Dictionary<string, object>(StringComparer.Ordinal),
                        ["level_name"] = unresolvedLevelName,
                        ["level_elevation_mm"] = 0.0,
                        ["element_geometries"] = new List<Dictionary<string, object>>(),
                        ["geometry_sampled"] = false
                    });
                    continue;
                }

                // Up to four snapshots are taken per warning, the same cap
                // BuildHealthFindingPreviewItem uses.
                var snapshots = elementIds.Take(4)
                    .Select(id => ExtractElementGeometrySnapshot(document, id))
                    .Where(s => s != null)
                    .Cast<Dictionary<string, object>>()
                    .ToList();

                var geometries = new List<Dictionary<string, object>>();
                var metadata = new Dictionary<string, object>(StringComparer.Ordinal);
                double[] unionMin = null;
                double[] unionMax = null;
                string levelName = "";
                double levelElevation = 0;

                // The metadata is keyed by the element id written as invariant text, so lookups by
                // the string form of an id line up.
                foreach (var snap in snapshots) {
                    long id = (long)snap["element_id"];
                    metadata[id.ToString(CultureInfo.InvariantCulture)] = new Dictionary<string, object> {
                        ["id"] = id,
                        ["category"] = snap["category"],
                        ["level"] = snap["level_name"],
                        ["workset_name"] = snap["workset_name"],
                        ["creator"] = snap["creator"],
                        ["last_changed_by"] = snap["last_changed_by"]
                    };

                    // The level is taken from the first snapshot that has a non-empty level name,
                    // and that snapshot's elevation comes with it.
                    if (levelName.Length == 0 && Text(snap, "level_name").Length > 0) {
                        levelName = Text(snap, "level_name");
                        levelElevation = (double)snap["level_elevation_mm"];
                    }

                    // Only snapshots with both corners join the geometry list and the union box.
                    // Elements without a box still contribute metadata.
                    if (snap.TryGetValue("bbox_min", out var bbObj) && snap.TryGetValue("bbox_max", out var btObj)) {
                        var bMin = (double[])bbObj;
                        var bMax = (double[])btObj;

                        geometries.Add(new Dictionary<string, object> {
                            ["element_id"] = id,
                            ["category"] = snap["category"],
                            ["label"] = snap["label"],
                            ["bbox_min"] = bMin,
                            ["bbox_max"] = bMax,
                            ["skew_dy_mm"] = snap["skew_dy_mm"],
                            ["angle_deg"] = snap["angle_deg"],
                            ["length_mm"] = snap["length_mm"]
                        });

                        // The first box is cloned so that widening the union does not change the
                        // arrays held in the snapshot and geometry dictionaries.
                        if (unionMin == null) {
                            unionMin = (double[])bMin.Clone();
                            unionMax = (double[])bMax.Clone();
                        } else {
                            for (int axis = 0; axis < 3; axis++) {
                                unionMin[axis] = Math.Min(unionMin[axis], bMin[axis]);
                                unionMax[axis] = Math.Max(unionMax[axis], bMax[axis]);
                            }
                        }
                    }
                }

                // Every non-empty workset name is kept in snapshot order, repeats included.
                // workset_name is the first of them.
                var worksets = snapshots
                    .Select(s => Text(s, "workset_name"))
                    .Where(s => s.Length > 0)
                    .ToList();
                // The creator and last-changed-by fields each take the first non-empty value among
                // the snapshots, not necessarily from the same element.
                var record = new Dictionary<string, object> {
                    ["warning_index"] = index,
                    ["element_id"] = elementIds[0],
                    ["element_ids"] = elementIds,
                    ["description"] = warning.GetDescriptionText(),
                    ["categories"] = snapshots.Select(s => Text(s, "category")).ToList(),
                    ["element_labels"] = snapshots.Select(s => Text(s, "label")).ToList(),
                    ["worksets"] = worksets,
                    ["workset_name"] = worksets.FirstOrDefault() ?? "",
                    ["creator"] = snapshots.Select(s => Text(s, "creator")).FirstOrDefault(s => s.Length > 0) ?? "",
                    ["last_changed_by"] = snapshots.Select(s => Text(s, "last_changed_by")).FirstOrDefault(s => s.Length > 0) ?? "",
                    ["element_metadata"] = metadata,
                    ["level_name"] = levelName,
                    ["level_elevation_mm"] = levelElevation,
                    ["element_geometries"] = geometries,
                    ["geometry_sampled"] = true
                };

                // The union box is added only when at least one snapshot had a bounding box.
                if (unionMin != null && unionMax != null) {
                    record["bbox_min"] = unionMin;
                    record["bbox_max"] = unionMax;
                }

                results.Add(record);
            }

            return results;
        }

        // Main Model Health auditor — aggregates 8 diagnostic categories
        public static Dictionary<string, object> CollectAndAuditModelHealth(
            Document document,
            string groupingMode = "by_signature",
            Action<int, int, string> progress = null,
            Action checkCancel = null,
            int maxGeometryWarnings = 300,
            bool includeSheetPlacement = true,
            bool includeWarnings = true,
            bool includeHygiene = true
        ) {
            // Every later stage reads this document, so a null or closed one fails at once.
            if (document == null || !document.IsValidObject) {
                throw new ArgumentException("An active Revit document is required.", nameof(document));
            }

            // Each checkCancel call is an Action with no return value, so it can stop the audit
            // only by throwing. It is called between stages.
            checkCancel?.Invoke();

            var rooms = new List<Dictionary<string, object>>();
            var walls = new List<Dictionary<string, object>>();
            var planViews = new List<Dictionary<string, object>>();
            Dictionary<string, object> underlaySummary = null;

            // When hygiene is off, rooms, walls and planViews stay empty and underlaySummary stays
            // null. The scoring below still runs on those empty inputs.
            if (includeHygiene) {
                // Rooms
                progress?.Invoke(10, 100, "Mahal ve duvar envanteri taranıyor...");
                // area_sqft is Room.Area in internal square feet. Rooms without a location are
                // kept and marked by has_location, so the untagged-room check can leave them out.
                using (var col = new FilteredElementCollector(document)) {
                    rooms = col.OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType()
                        .OfType<Room>()
                        .Select(room => new Dictionary<string, object> {
                            ["room_id"] = Veltavex.Shared.Revit.Ids.Val(room.Id),
                            ["name"] = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "",
                            ["number"] = room.Number ?? "",
                            ["area_sqft"] = room.Area,
                            ["has_location"] = room.Location != null
                        })
                        .ToList();
                }

                // Walls
                using (var col = new FilteredElementCollector(document)) {
                    // The wall length is the location curve length converted from feet to
                    // millimetres. Walls without a curve location get 0.
                    walls = col.OfCategory(BuiltInCategory.OST_Walls)
                        .WhereElementIsNotElementType()
                        .OfType<Wall>()
                        .Select(wall => new Dictionary<string, object> {
                            ["wall_id"] = Veltavex.Shared.Revit.Ids.Val(wall.Id),
                            ["wall_name"] = wall.Name ?? $"Wall {Veltavex.Shared.Revit.Ids.Val(wall.Id)}",
                            ["length_mm"] = (wall.Location is LocationCurve lc ? lc.Curve.Length : 0) * 304.8
                        })
                        .ToList();
                }

                if (checkCancel != null) {
                    checkCancel();
                }

                // Views
                progress?.Invoke(25, 100, "Kat planı altlıkları denetleniyor...");
                // The underlay rows come back through the out parameter, and the returned
                // dictionary is the audit summary, later stored as _underlay_audit_summary.
                underlaySummary = UnderlayViewPrepService.AuditPlanViews(
                    document,
                    null,
                    false,
                    includeSheetPlacement,
                    out List<PlanUnderlayStatus> underlayRows,
                    null,
                    null
                );

                // An empty underlay base name is shown as "Active Level". A view id that no longer
                // resolves to a View gets a scale of 50.
                planViews = underlayRows.Select(row => new Dictionary<string, object> {
                    ["view_id"] = row.ViewId,
                    ["view_name"] = row.ViewName,
                    ["has_underlay"] = row.HasActiveUnderlay,
                    ["underlay_base_level_name"] = string.IsNullOrEmpty(row.UnderlayBaseName) ? "Active Level" : row.UnderlayBaseName,
                    ["view_scale"] = (document.GetElement(Veltavex.Shared.Revit.Ids.Create(row.ViewId)) as View)?.Scale ?? 50
                }).ToList();
            }

            if (checkCancel != null) {
                checkCancel();
            }

            // Audit engine with live Warnings
            List<Dictionary<string, object>> warningRecords = null;
            // The geometry cap from maxGeometryWarnings is passed on, and warnings beyond it are
            // still returned as lightweight records.
            if (includeWarnings) {
                progress?.Invoke(35, 100, "Model uyarıları ve eleman geometrileri çıkarılıyor...");
                warningRecords = ExtractLiveWarningRecordsWithGeometry(
                    document,
                    maxWarnings: maxGeometryWarnings,
                    progress: progress == null ? null : (cur, tot, msg) => {
                        // Inner progress is mapped onto the 35–75 band of the overall bar. For
                        // example, 150 of 300 gives 35 + round(150 × 40 / 300) = 55.
                        int p = 35 + (int)Math.Round(cur * 40.0 / Math.Max(1, tot));
                        progress(Math.Min(75, p), 100, msg);
                    },
                    includeRemainingWithoutGeometry: true,
                    checkCancel: checkCancel
                );
            } else {
                warningRecords = new List<Dictionary<string, object>>();
            }

            if (checkCancel != null) {
                checkCancel();
            }
            progress?.Invoke(80, 100, "Uyarı grupları ve 8 eksenli sağlık skorları hesaplanıyor...");
            // The summary built here owns the findings and flagged_findings lists that later steps
            // read and extend.
            var summary = ModelHealthRules.SummarizeModelHealthAudit(rooms, planViews, walls, warningRecords);

            // The dashboard analysis supplies the warnings, groups, groups_by_mode and kpis
            // entries copied into the summary. The code indexes each one directly, so each must be
            // present.
            var intelligence = ModelHealthRules.AnalyzeModelWarningsDashboard(warningRecords, groupingMode);
            summary["warning_records_enriched"] = intelligence["warnings"];
            summary["warning_intelligence"] = intelligence;
            summary["warning_groups"] = intelligence["groups"];
            summary["warning_groups_by_mode"] = intelligence["groups_by_mode"];
            summary["warning_kpis"] = intelligence["kpis"];
            summary["total_raw_warnings"] = warningRecords.Count;
            // A record without a geometry_sampled key is counted as sampled. Only an explicit
            // falsy flag excludes it.
            summary["geometry_sampled_warnings"] = warningRecords.Count(w =>
                !w.TryGetValue("geometry_sampled", out var v) || PyText.Truthy(v));
            // Truncation is reported only when a positive cap was set and more records than the
            // cap came back. Warnings skipped for having no element ids are not counted.
            summary["geometry_truncated"] = maxGeometryWarnings > 0 && warningRecords.Count > maxGeometryWarnings;
            summary["sheet_check_performed"] = includeSheetPlacement;
            summary["warnings_scanned"] = includeWarnings;
            summary["hygiene_scanned"] = includeHygiene;

            if (underlaySummary != null) {
                summary["_underlay_audit_summary"] = underlaySummary;
            }

            // Model Warnings findings are joined to enriched warnings by matching the element id
            // value and comparing the detail text with the warning description, so later preview
            // building sees the enriched fields.
            var warningList = (List<Dictionary<string, object>>)intelligence["warnings"];
            foreach (var finding in (List<Dictionary<string, object>>)summary["findings"]) {
                if (Text(finding, "category") != "Model Warnings") {
                    continue;
                }

                // The first enriched warning with the same first element id and the same
                // description wins, so warnings that share both are not told apart.
                var match = warningList.FirstOrDefault(w =>
                    ModelHealthRules.ParseIdValue(w["element_id"]) == ModelHealthRules.ParseIdValue(finding["element_id"]) &&
                    Text(w, "description") == Text(finding, "detail"));

                // The finding is mutated in place. The same dictionary sits in flagged_findings
                // when flagged, so both lists see the new keys.
                if (match != null) {
                    finding["all_element_ids"] = match["element_ids"];
                    finding["element_ids"] = match["element_ids"];
                    finding["warning_severity"] = match["severity"];

                    // Each listed key is read with the indexer, so the enriched warning must carry
                    // all ten or a KeyNotFoundException is raised.
                    foreach (var k in new[]{"domain_id", "domain_title_tr", "preview_archetype", "root_cause_tr", "resolution_steps_tr", 
                                            "auto_remediation_strategy", "can_auto_remediate", "level_name", "element_geometries", "regen_penalty_ms"}) {
                        finding[k] = match[k];
                    }
                }
            }

            // Precompute the axis metrics so the presentation tab remains pure UI.
            AppendEightAxisHealthMetrics(document, summary, rooms, planViews, warningRecords.Count,
                includeSheetPlacement, includeHygiene);

            // The percentages run 10, 25, 35–75, 80 and 100; the last is reported only after the
            // eight-axis metrics are written.
            progress?.Invoke(100, 100, "Model sağlığı analizi tamamlandı.");
            return summary;
        }

        // ─── Eight-axis health (HLT-01 … HLT-08) ───
        private static void AppendEightAxisHealthMetrics(
            Document document,
            Dictionary<string, object> summary,
            List<Dictionary<string, object>> rooms,
            List<Dictionary<string, object>> planViews,
            int warningCount,
            bool includeSheetPlacement = true,
            bool includeHygiene = true) {
            // The rows added by AddHLTarget go straight into the summary's own lists, so the
            // counts computed later include them.
            var findings = (List<Dictionary<string, object>>)summary["findings"];
            var flagged = (List<Dictionary<string, object>>)summary["flagged_findings"];

            var importCads = new List<long>();      // all non-linked CAD imports
            var linkCads = new List<long>();
            int importCads2DCount = 0, importCads3DCount = 0;
            var revitLinks = new List<long>();
            var unloadedLinks = new List<long>();
            var inPlaceFamilies = new List<long>();
            var taggedRoomIds = new HashSet<long>();
            var untaggedRooms = new List<long>();
            var planViewIds = new List<Autodesk.Revit.DB.View>();
            var untemplatedViews = new List<long>();
            var unplacedViews = new List<long>();

            // Every collector below runs only for hygiene scans. With hygiene off, all lists stay
            // empty and the axes report SKIP.
            if (includeHygiene) {
                // ImportInstance = CAD
                using (var col = new FilteredElementCollector(document)) {
                    // Linked CAD instances are only counted. Imports are further split into 2D
                    // (view-specific, or with an owner view) and 3D.
                    foreach (var imp in col.OfClass(typeof(ImportInstance))
                        .WhereElementIsNotElementType()
                        .OfType<ImportInstance>()) {
                        long eid = Veltavex.Shared.Revit.Ids.Val(imp.Id);
                        if (eid <= 0) {
                            continue;
                        }
                        if (imp.IsLinked) {
                            linkCads.Add(eid);
                            continue;
                        }
                        importCads.Add(eid);
                        bool is2D = false;
                        try {
                            // Any exception while reading the view ownership is swallowed, and the
                            // import is then counted as 3D.
                            is2D = imp.ViewSpecific || (imp.OwnerViewId != null && imp.OwnerViewId != ElementId.InvalidElementId);
                        } catch {
                        }
                        if (is2D) {
                            importCads2DCount++;
                        } else {
                            importCads3DCount++;
                        }
                    }
                }

                // RevitLinkInstance = Revit Links
                using (var col = new FilteredElementCollector(document)) {
                    // Links with a positive id count toward the total. A link whose linked
                    // document is null is also counted as unloaded.
                    foreach (var link in col.OfClass(typeof(RevitLinkInstance))
                        .WhereElementIsNotElementType()
                        .OfType<RevitLinkInstance>()) {
                        long eid = Veltavex.Shared.Revit.Ids.Val(link.Id);
                        if (eid > 0) {
                            revitLinks.Add(eid);
                            // GetLinkDocument returns null when the link is not loaded, which is
                            // the only test used for an unloaded link.
                            if (link.GetLinkDocument() == null) {
                                unloadedLinks.Add(eid);
                            }
                        }
                    }
                }

                // FamilyInstance where Symbol.Family.IsInPlace is true
                using (var col = new FilteredElementCollector(document)) {
                    // Only instances whose family is in-place are collected. An instance with a
                    // null symbol or family is skipped.
                    foreach (var inst in col.OfClass(typeof(FamilyInstance))
                        .WhereElementIsNotElementType()
                        .OfType<FamilyInstance>()) {
                        if (inst.Symbol?.Family?.IsInPlace == true) {
                            long eid = Veltavex.Shared.Revit.Ids.Val(inst.Id);
                            if (eid > 0) {
                                inPlaceFamilies.Add(eid);
                            }
                        }
                    }
                }

                // Tags
                using (var col = new FilteredElementCollector(document)) {
                    // Only non-orphaned tags with a hosted room mark that room as tagged. Rooms
                    // that have a location and an area above 0.0001 sq ft but no such tag become
                    // the untagged list.
                    foreach (var tag in col.OfCategory(BuiltInCategory.OST_RoomTags)
                        .WhereElementIsNotElementType()
                        .OfType<RoomTag>()) {
                        if (!tag.IsOrphaned) {
                            long rid = tag.Room != null ? Veltavex.Shared.Revit.Ids.Val(tag.Room.Id) : 0;
                            if (rid > 0) {
                                taggedRoomIds.Add(rid);
                            }
                        }
                    }
                }

                // Rooms not tagged
                untaggedRooms = rooms
                    .Where(r => PyText.Truthy(r["has_location"]) && Convert.ToDouble(r["area_sqft"], CultureInfo.InvariantCulture) > 0.0001)
                    .Select(r => Veltavex.Shared.Revit.Ids.SafeValue(r["room_id"]))
                    .Where(id => id > 0)
                    .Where(id => !taggedRoomIds.Contains(id))
                    .ToList();

                // Views
                using (var col = new FilteredElementCollector(document)) {
                    foreach (var view in col.OfClass(typeof(Autodesk.Revit.DB.View))
                        .WhereElementIsNotElementType()
                        .OfType<Autodesk.Revit.DB.View>()) {
                        if (view.IsTemplate) {
                            continue;
                        }

                        // Floor, ceiling and engineering plans, elevations and sections count as
                        // production views. Other view types and templates are ignored.
                        var vt = view.ViewType;
                        if (vt == ViewType.FloorPlan || vt == ViewType.CeilingPlan || vt == ViewType.Elevation ||
                            vt == ViewType.EngineeringPlan || vt == ViewType.Section) {
                            planViewIds.Add(view);
                            // The default of -1 turns an unreadable template id into "no
                            // template", so that view counts as untemplated.
                            if (Veltavex.Shared.Revit.Ids.Val(view.ViewTemplateId, -1) <= 0) {
                                untemplatedViews.Add(Veltavex.Shared.Revit.Ids.Val(view.Id));
                            }
                        }
                    }
                }

                // Sheet placement check (views placed through viewports).
                if (includeSheetPlacement) {
                    // A view is placed when any viewport refers to it. When the sheet check is
                    // off, unplacedViews stays empty.
                    var placedViewIds = new HashSet<long>();
                    using (var col = new FilteredElementCollector(document)) {
                        foreach (var vp in col.OfClass(typeof(Viewport)).WhereElementIsNotElementType().OfType<Viewport>()) {
                            long vid = Veltavex.Shared.Revit.Ids.Val(vp.ViewId);
                            if (vid > 0) {
                                placedViewIds.Add(vid);
                            }
                        }
                    }

                    unplacedViews = planViewIds
                        .Select(v => Veltavex.Shared.Revit.Ids.Val(v.Id))
                        .Where(id => id > 0 && !placedViewIds.Contains(id))
                        .ToList();
                }
            }

            // Findings table
            if (importCads.Count > 0) {
                // Every import flags the finding at High severity, and the detail gives the 2D and
                // 3D split.
                AddHLTarget("CAD Imports", "cad_imports", "İçe Aktarılmış CAD (Import DWG)", "High", "Imported CAD", true,
                    $"{importCads.Count} adet Import CAD ({importCads2DCount} 2B görünüm-özel, {importCads3DCount} 3B model — Link CAD önerilir).", importCads, findings, flagged);
            }
            // A link finding is added whenever any link exists. It is Critical, flagged and lists
            // the unloaded ids when any link is unloaded; otherwise it is Low, unflagged and lists
            // all links.
            if (unloadedLinks.Count > 0 || revitLinks.Count > 0) {
                AddHLTarget("Revit Links", "revit_links", "Revit Link Koordinasyon Sağlığı", unloadedLinks.Count > 0 ? "Critical" : "Low", unloadedLinks.Count > 0 ? "Unloaded Link" : "Healthy", unloadedLinks.Count > 0,
                    unloadedLinks.Count > 0 ? $"{revitLinks.Count} Revit Linkten {unloadedLinks.Count} tanesi yüklenmemiş/kopuk." : $"{revitLinks.Count} Revit Link bağlı ve sağlıklı.", unloadedLinks.Count > 0 ? unloadedLinks : revitLinks, findings, flagged);
            }
            if (inPlaceFamilies.Count > 0) {
                // Severity steps up with the count: 1–5 is Low and not flagged, 6–15 is Warning,
                // and 16 or more is Critical.
                AddHLTarget("In-Place Families", "in_place_families", "Model İçi (In-Place) Family Yoğunluğu", inPlaceFamilies.Count > 15 ? "Critical" : inPlaceFamilies.Count > 5 ? "Warning" : "Low", inPlaceFamilies.Count > 5 ? "High In-Place Count" : "Acceptable", inPlaceFamilies.Count > 5,
                    $"{inPlaceFamilies.Count} adet Model In-Place öğesi saptandı (eşik <= 5).", inPlaceFamilies, findings, flagged);
            }
            if (untaggedRooms.Count > 0) {
                AddHLTarget("Documentation & Tags", "untagged_rooms", "Mahal Etiketi Eksik Yerleşik Odalar", "Warning", "Untagged Room", true,
                    $"{untaggedRooms.Count} yerleşmiş mahalde RoomTag bulunamadı.", untaggedRooms, findings, flagged);
            }
            if (untemplatedViews.Count > 0) {
                // The finding becomes Warning when untemplated views exceed max(2, total/4). For
                // example, 40 views give a threshold of 10, so 11 untemplated views are Warning
                // and 10 are Low.
                AddHLTarget("View Templates", "untemplated_views", "View Template Atanmamış Görünümler", untemplatedViews.Count > Math.Max(2, planViewIds.Count / 4) ? "Warning" : "Low", "Missing View Template", true,
                    $"{untemplatedViews.Count} / {planViewIds.Count} üretim görünümünde View Template eksik.", untemplatedViews, findings, flagged);
            }
            if (unplacedViews.Count > 0) {
                // Unplaced views are always Low, and they are flagged only when they exceed max(4,
                // total/2). With 40 views, 21 or more are flagged.
                AddHLTarget("Unplaced Views", "unplaced_views", "Paftaya Yerleşmemiş Üretim Görünümleri", "Low", "Unplaced View", unplacedViews.Count > Math.Max(4, planViewIds.Count / 2),
                    $"{unplacedViews.Count} / {planViewIds.Count} üretim görünümü henüz bir ViewSheet üzerinde değil.", unplacedViews, findings, flagged);
            }

            // Severity is compared case-insensitively. Every flagged row that is not Critical, Low
            // ones included, counts toward warning_count.
            var critical = flagged.Count(f => string.Equals(Text(f, "severity"), "Critical", StringComparison.OrdinalIgnoreCase));
            var warningCountNum = flagged.Count - critical;
            summary["total_checked"] = findings.Count;
            summary["flagged_count"] = flagged.Count;
            summary["critical_count"] = critical;
            summary["warning_count"] = warningCountNum;
            // Clamped at 0, though every flagged row is also added to findings here.
            summary["healthy_count"] = Math.Max(0, findings.Count - flagged.Count);

            // The unplaced-room and remediable-view counts come from collections that
            // SummarizeModelHealthAudit may have placed in the summary. A missing key or a value
            // that is not a collection counts as 0.
            int unplacedCount = summary.TryGetValue("unplaced_room_ids", out var unplacedRaw) && unplacedRaw is System.Collections.ICollection urC ? urC.Count : 0;
            int remCount = summary.TryGetValue("remediable_view_ids", out var remRaw) && remRaw is System.Collections.ICollection remC ? remC.Count : 0;
            // The first view with an active underlay and a positive id is kept as a fallback
            // target for opening. It is 0 when there is none.
            long viewWithUnderlay = planViews
                .Where(v => PyText.Truthy(v.TryGetValue("has_underlay", out var u) ? u : null))
                .Select(v => Veltavex.Shared.Revit.Ids.SafeValue(v.TryGetValue("view_id", out var vid) ? vid : 0))
                .FirstOrDefault(id => id > 0);

            // ─── Integrated health metrics ───
            // 1. Weighted metric scorecard
            // 2. Open/Sync time penalty estimation

            // Helper functions for status evaluation
            string AxisStatus(int count, int warnMax, int failMin) {
                // Counts below failMin pass when they are at most warnMax and warn otherwise;
                // failMin and above fail. For HLT-01 (35, 100): 20 is PASS, 60 is WARN and 100 is
                // FAIL.
                if (count < failMin) return count <= warnMax ? "PASS" : "WARN";
                return "FAIL";
            }
            // At most 25 ids are joined with commas for the axis rows. Finding rows keep up to 50.
            string JoinSample(IReadOnlyList<long> ids) => string.Join(",", ids.Take(25).Select(id => id.ToString(CultureInfo.InvariantCulture)));

            // The view to open prefers the first unplaced view over the first view with an
            // underlay. A result of 0 becomes an empty open_view_id.
            long viewForUnderlay = unplacedViews.Count > 0 ? unplacedViews[0] : viewWithUnderlay;

            // File size based on active document measurement
            double actualFileSizeMb = 150.0;
            // The file size falls back to 150.0 MB when the document has no saved path, the file
            // is missing or reading it throws. 1048576 bytes make one MiB, rounded to 0.1.
            try {
                if (!string.IsNullOrWhiteSpace(document.PathName) && File.Exists(document.PathName)) {
                    actualFileSizeMb = Math.Round(new FileInfo(document.PathName).Length / 1048576.0, 1);
                }
            } catch {
            }

            // Populate top-level metric values so the scorecard works
            summary["total_warnings"] = warningCount;
            // These counters are written before the penalty and scorecard calls, because the
            // scorecard receives the whole summary dictionary.
            summary["unplaced_or_unbounded_rooms"] = unplacedCount;
            summary["views_with_underlay"] = remCount;
            summary["untagged_rooms"] = untaggedRooms.Count;
            summary["imported_cad_instances"] = importCads.Count;
            summary["linked_cad_instances"] = linkCads.Count;
            summary["in_place_families"] = inPlaceFamilies.Count;
            summary["untemplated_views"] = untemplatedViews.Count;
            summary["unplaced_views"] = unplacedViews.Count;
            summary["revit_links"] = revitLinks.Count;
            summary["unloaded_revit_links"] = unloadedLinks.Count;
            summary["file_size_mb"] = actualFileSizeMb;
            // ─── Open/Sync time penalty calculation ───
            var openSyncPenalty = ModelHealthRules.EstimateModelOpenAndSyncTimePenalty(new Dictionary<string, object> {
                ["file_size_mb"] = actualFileSizeMb,
                ["warning_count"] = warningCount,
                ["cad_import_count"] = importCads.Count,
                ["in_place_family_count"] = inPlaceFamilies.Count,
                ["unplaced_view_count"] = unplacedViews.Count
            });
            summary["open_sync_penalty"] = openSyncPenalty;

            // ─── Weighted metric scorecard calculation ───
            var metricScorecard = ModelHealthRules.CalculateWeightedModelHealthScorecard(summary);
            summary["weighted_metric_scorecard"] = metricScorecard;

            // The penalty result must hold estimated_open_seconds and
            // recoverable_seconds_after_cleanup, because both are read through the indexer.
            double estimatedOpenSec = Convert.ToDouble(openSyncPenalty["estimated_open_seconds"], CultureInfo.InvariantCulture);
            // The underlay text has three forms: hygiene off, sheet check on (unplaced and
            // underlay counts), or underlay count only.
            string underlayValue = !includeHygiene ? "Hijyen motoru kapalı" : includeSheetPlacement ? $"{unplacedViews.Count} paftasız / {remCount} altlık" : $"{remCount} altlık (Pafta kontrolü opsiyonel/kapalı)";
            // The underlay axis status looks only at the remediable underlay count, not at
            // unplaced views: 0 passes, 1–4 warn and 5 or more fail.
            string underlayStatus = !includeHygiene ? "SKIP" : AxisStatus(remCount, 0, 5);

            // Each row has the same keys (code, axis, value, status, ids, action_kind), and some
            // add open_view_id or a count. HLT-05 scales with the number of views: with 40 views
            // it passes up to 5 untemplated and fails from 13. HLT-08 fails above 90 seconds and
            // warns above 45.
            summary["eight_axis_health"] = new List<Dictionary<string, object>> {
                new Dictionary<string, object>{["code"]="HLT-01",["axis"]="Revit Uyarıları",["value"]=warningCount+" aktif uyarı",["status"]=AxisStatus(warningCount,35,100),["ids"]="",["action_kind"]="warnings"},
                new Dictionary<string, object>{["code"]="HLT-02",["axis"]="Import CAD Yoğunluğu",["value"]=includeHygiene ? $"{importCads.Count} Import ({importCads2DCount} 2B / {importCads3DCount} 3B) / {linkCads.Count} Link" : "Hijyen motoru kapalı",["status"]=includeHygiene ? AxisStatus(importCads.Count,0,3) : "SKIP",["ids"]=JoinSample(importCads),["action_kind"]="elements"},
                new Dictionary<string, object>{["code"]="HLT-03",["axis"]="In-Place Family",["value"]=includeHygiene ? inPlaceFamilies.Count+" öğe" : "Hijyen motoru kapalı",["status"]=includeHygiene ? AxisStatus(inPlaceFamilies.Count,5,16) : "SKIP",["ids"]=JoinSample(inPlaceFamilies),["action_kind"]="elements"},
                new Dictionary<string, object>{["code"]="HLT-04",["axis"]="Mahal & Etiket Hijyeni",["value"]=includeHygiene ? $"{unplacedCount} yerleşmemiş / {untaggedRooms.Count} etiketsiz" : "Hijyen motoru kapalı",["status"]=includeHygiene ? AxisStatus(unplacedCount + untaggedRooms.Count, 0, 5) : "SKIP",["ids"]=JoinSample(untaggedRooms),["action_kind"]=unplacedCount > 0 ? "rooms" : "elements",["unplaced_count"]=unplacedCount},
                new Dictionary<string, object>{["code"]="HLT-05",["axis"]="View Template Kapsamı",["value"]=includeHygiene ? $"{untemplatedViews.Count}/{planViewIds.Count} şablonsuz" : "Hijyen motoru kapalı",["status"]=includeHygiene ? AxisStatus(untemplatedViews.Count,Math.Max(1,planViewIds.Count/8),Math.Max(3,planViewIds.Count/3)) : "SKIP",["ids"]=JoinSample(untemplatedViews),["action_kind"]="views",["open_view_id"]=untemplatedViews.Count>0?untemplatedViews[0].ToString(CultureInfo.InvariantCulture):""},
                new Dictionary<string, object>{["code"]="HLT-06",["axis"]="Paftasız Görünüm / Underlay",["value"]=underlayValue,["status"]=underlayStatus,["ids"]=JoinSample(unplacedViews),["action_kind"]=remCount>0?"underlays":"views",["open_view_id"]=viewForUnderlay>0?viewForUnderlay.ToString(CultureInfo.InvariantCulture):"",["underlay_count"]=remCount},
                new Dictionary<string, object>{["code"]="HLT-07",["axis"]="Revit Link Durumu",["value"]=includeHygiene ? $"{revitLinks.Count} toplam / {unloadedLinks.Count} kopuk" : "Hijyen motoru kapalı",["status"]=!includeHygiene?"SKIP":unloadedLinks.Count>0?"FAIL":"PASS",["ids"]=JoinSample(unloadedLinks),["action_kind"]="elements"},
                new Dictionary<string, object>{["code"]="HLT-08",["axis"]="Açılış & Sync Tahmini",["value"]=$"{estimatedOpenSec:0.0}s açılış / {Convert.ToDouble(openSyncPenalty["recoverable_seconds_after_cleanup"],CultureInfo.InvariantCulture):0.0}s kazanım",["status"]=estimatedOpenSec>90?"FAIL":estimatedOpenSec>45?"WARN":"PASS",["ids"]="",["action_kind"]="performance"}
            };
        }

        // Adds a finding row and, when it needs action, also flags it.
        private static void AddHLTarget(
            string category,
            string key,
            string label,
            string severity,
            string status,
            bool needsAction,
            string detail,
            IReadOnlyList<long> ids,
            List<Dictionary<string, object>> findings,
            List<Dictionary<string, object>> flagged) {
            // Only the first 50 ids are kept, as invariant text, and element_ids and
            // all_element_ids share the same list.
            var idTexts = ids.Take(50).Select(id => id.ToString(CultureInfo.InvariantCulture)).ToList();
            // An empty id list gives element_id 0 and an empty element_id_text.
            long firstId = ids.Count > 0 ? ids[0] : 0;
            // Ordinal keys, so lookups are case-sensitive.
            var row = new Dictionary<string, object>(StringComparer.Ordinal) {
                ["key"] = key,
                ["category"] = category,
                ["element_id"] = firstId,
                ["element_id_text"] = firstId > 0 ? firstId.ToString(CultureInfo.InvariantCulture) : "",
                ["element_ids"] = idTexts,
                ["all_element_ids"] = idTexts,
                ["label"] = label,
                ["severity"] = severity,
                ["status"] = status,
                ["needs_action"] = needsAction,
                ["detail"] = detail
            };
            // The same row object goes into both lists, so later changes to a flagged row show in
            // findings too.
            findings.Add(row);
            if (needsAction) {
                flagged.Add(row);
            }
        }
    }
}
