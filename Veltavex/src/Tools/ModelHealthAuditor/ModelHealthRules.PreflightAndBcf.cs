/*
 * Turns audit summaries into a pre-flight quality-gate report, and turns warning-dashboard groups
 * into BCF 2.1 topics and markup XML. EvaluatePreflightPipeline sorts flagged findings into ID
 * lists and checks five gates against a profile. It also builds a score and per-tool readiness,
 * and BuildPreflightExportReport flattens that report into spreadsheet rows. BuildWarningBcfTopics
 * makes one topic per dashboard group, using BcfBounds for a box, ComputeBcfCameraFromBoundsMm for
 * a camera and DeterministicBcfGuid for stable GUIDs. RenderBcfMarkupXml then writes one topic as
 * markup and needs the topic_guid and viewpoint_guid keys those topics carry. The methods here
 * keep no fields, so calls share no state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Veltavex.Tools.ModelHealthAuditor
{
    public static partial class ModelHealthRules
    {
        // ------------------------------------------------------------------
        // Pre-Flight Checklist (Unified Quality Gate)
        // ------------------------------------------------------------------
        public static Dictionary<string, object> EvaluatePreflightPipeline(
            Dictionary<string, object> healthSummary = null,
            Dictionary<string, object> viewPrepSummary = null,
            Dictionary<string, object> dimensionSummary = null,
            string profile = "standard_qa")
        {
            // Null summaries are swapped for empty dictionaries so the lookups below run against
            // empty maps instead of null references.
            healthSummary = healthSummary ?? new Dictionary<string, object>();
            viewPrepSummary = viewPrepSummary ?? new Dictionary<string, object>();
            dimensionSummary = dimensionSummary ?? new Dictionary<string, object>();

            // The profile is indexed directly below for the require_* flags, max_warning_count,
            // min_wall_length_mm, id and label, so the profile returned must contain every one of
            // those keys.
            var p = GetPreflightProfile(profile);
            var findings = WDList(WGet(healthSummary, "findings"));

            // A finding counts only when its category matches one of these exact strings and it is
            // flagged needs_action; any other category string falls into no bucket.
            var roomIssues = findings.Where(f =>
                WS(WGet(f, "category")) == "Rooms & Spaces" && WTruthy(WGet(f, "needs_action"))).ToList();
            var wallIssues = findings.Where(f =>
                WS(WGet(f, "category")) == "Walls & Geometry" && WTruthy(WGet(f, "needs_action"))).ToList();
            var warningIssues = findings.Where(f =>
                WS(WGet(f, "category")) == "Model Warnings" && WTruthy(WGet(f, "needs_action"))).ToList();

            var roomIds = ExtractElementIds(roomIssues, "element_id");
            var microWallIds = ExtractElementIds(wallIssues, "element_id");
            var warningIds = ExtractElementIds(warningIssues, "element_id");
            // Whenever the view-prep summary has a "views" key, it is the only source of underlay
            // IDs, even if its list is empty. Views & Underlays findings are read only when that
            // key is absent, and the IDs taken from views are view IDs.
            var underlayIds = viewPrepSummary.ContainsKey("views")
                ? ExtractElementIds(WDList(WGet(viewPrepSummary, "views")).Where(v => WTruthy(WGet(v, "has_active_underlay"))), "view_id")
                : ExtractElementIds(findings.Where(f => WS(WGet(f, "category")) == "Views & Underlays" && WTruthy(WGet(f, "needs_action"))), "element_id");
            // Rows under "dimensions" feed the readability gate, and rows under "walls" feed the
            // wall end-reference gate.
            var dimIds = ExtractElementIds(WDList(WGet(dimensionSummary, "dimensions")).Where(r => WTruthy(WGet(r, "needs_action"))), "element_id");
            var refIds = ExtractElementIds(WDList(WGet(dimensionSummary, "walls")).Where(r => WTruthy(WGet(r, "needs_action"))), "element_id");

            // Builds one tool-readiness row whose status is "Ready" or the given reason. Its
            // blocking_ids are deduplicated and are listed even when ready is true.
            Dictionary<string, object> Ready(string workflow, bool ready, string reason, IEnumerable<long> ids) =>
                PFDict("workflow", workflow, "ready", ready, "status", ready ? "Ready" : reason,
                       "blocking_ids", ids.Distinct().ToList());

            // Micro-wall and warning IDs are merged once here because both the fifth gate and the
            // final flagged-ID union use the same list.
            var geometryAndWarningIds = microWallIds.Concat(warningIds).Distinct().ToList();

            var gates = new List<Dictionary<string, object>>();
            // A gate is Blocked when its blocking flag is true, Advisory when it has IDs but is
            // not blocking, and Passed otherwise. The remediation text depends only on the ID
            // count. Example: require_clean_underlays off with 3 underlay views gives Advisory,
            // affected_count 3, and the fix text.
            void Gate(string id, string title, List<long> ids, bool blocking, string problem, string passed)
            {
                gates.Add(PFDict("gate_id", id, "title", title,
                    "status", blocking ? "Blocked" : (ids.Count > 0 ? "Advisory" : "Passed"),
                    "blocking", blocking, "affected_count", ids.Count, "element_ids", ids,
                    "remediation", ids.Count > 0 ? problem : passed));
            }

            Gate("rooms_enclosure", "Room Placement & Enclosure", roomIds,
                WTruthy(p["require_enclosed_rooms"]) && roomIds.Count > 0,
                "Remove unplaced rooms in Model Health Auditor or enclose room bounding walls.",
                "All audited rooms are placed, enclosed, and named.");

            Gate("plan_underlays", "Plan View Underlay Hygiene", underlayIds,
                WTruthy(p["require_clean_underlays"]) && underlayIds.Count > 0,
                "Run Underlay View Prep to clear Underlay Base Level or duplicate clean working views.",
                "All audited plan views have Underlay set to None.");

            Gate("dimension_readability", "Short-Segment Dimension Readability", dimIds,
                WTruthy(p["require_clear_dimensions"]) && dimIds.Count > 0,
                "Run Dimension Inspector -> Auto-Stagger Short Segments to resolve text overlap.",
                "No crowded short-segment dimension chains detected.");

            Gate("wall_end_references", "Wall Extremal End References", refIds,
                WTruthy(p["require_valid_wall_references"]) && refIds.Count > 0,
                "Inspect mitered/joined wall ends in Dimension Inspector before running exterior chains.",
                "All inspected walls expose planar start/end references.");

            // Unlike the four gates above, this one reads no require_* flag. Any micro wall blocks
            // it, and warnings block it only when the number of warning findings (not distinct
            // IDs) exceeds max_warning_count. With a max of 10, 4 warning findings and no micro
            // walls, the gate is Advisory, not Passed.
            Gate("geometry_and_warnings", "Wall Micro-Fragments & Model Warnings", geometryAndWarningIds,
                microWallIds.Count > 0 || (warningIssues.Count > WN(p["max_warning_count"])),
                "Clean up micro wall fragments (< " + WN(p["min_wall_length_mm"]).ToString("F0", CultureInfo.InvariantCulture) + " mm) and review failing warning elements.",
                "Wall lengths and model warning count are within profile limits.");

            // The score starts from health_score, default 100. It loses 4 per dimension ID, 3 per
            // wall-reference ID and 4 per underlay view, then is clamped to 0..100. Room,
            // micro-wall and warning IDs do not lower it here. Example: health 92, 2 dimension IDs
            // and 1 reference ID give 92 - 8 - 3 = 81.
            var score = Math.Max(0, Math.Min(100, (int)WN(WGet(healthSummary, "health_score", 100)) -
                                                  dimIds.Count * 4 - refIds.Count * 3 - underlayIds.Count * 4));

            // Auto Dimension readiness ignores dimension IDs yet lists them in blocking_ids. Both
            // room tools depend only on room IDs.
            var readiness = new[] {
                Ready("Auto Dimension & Annotation AI", underlayIds.Count == 0 && refIds.Count == 0, "Needs View/Wall Prep",
                    underlayIds.Concat(refIds).Concat(dimIds)),
                Ready("Room Finisher & 3D Room Shapes", roomIds.Count == 0, "Needs Room Cleanup", roomIds),
                Ready("Wall Elevations & Wall Penetrations", microWallIds.Count == 0 && underlayIds.Count == 0, "Review Underlay / Micro Walls",
                    microWallIds.Concat(underlayIds)),
                Ready("Room Parameter Synchronizer", roomIds.Count == 0, "Resolve Unplaced/Unnamed Rooms", roomIds)
            };

            // ready_for_automation is true only when no gate is Blocked, so Advisory gates never
            // stop automation.
            var blockingGates = gates.Where(g => WTruthy(g["blocking"])).ToList();
            return PFDict(
                "profile", p["id"], "profile_label", p["label"],
                "overall_score", score, "readiness_grade", ComputeReadinessGrade(score),
                "ready_for_automation", blockingGates.Count == 0,
                "gates", gates,
                "blocking_gates", blockingGates,
                "passed_gates", gates.Where(g => WS(g["status"]) == "Passed").ToList(),
                "tool_readiness", readiness,
                "all_flagged_element_ids", roomIds.Concat(underlayIds).Concat(dimIds).Concat(refIds).Concat(geometryAndWarningIds).Distinct().ToList()
            );
        }

        /// <summary>
        /// Produces one row per gate keyed by the header names, with Blocking shown as Yes/No and
        /// element IDs joined with ", " in invariant culture. A null report or a report with no
        /// gates yields the headers with no rows, and warning_rows counts every gate that is
        /// Advisory or Blocked.
        /// </summary>
        public static Dictionary<string, object> BuildPreflightExportReport(Dictionary<string, object> report)
        {
            var gates = WDList(WGet(report ?? new Dictionary<string, object>(), "gates"));
            var headers = new[] { "Gate ID", "Quality Gate", "Status", "Blocking", "Affected Count", "Element IDs", "Remediation Guidance" };
            var rows = gates.Select(g => PFDict(
                "Gate ID", WGet(g, "gate_id", ""),
                "Quality Gate", WGet(g, "title", ""),
                "Status", WGet(g, "status", ""),
                "Blocking", WTruthy(WGet(g, "blocking")) ? "Yes" : "No",
                "Affected Count", (int)WN(WGet(g, "affected_count")),
                "Element IDs", string.Join(", ", PFIds(WGet(g, "element_ids")).Select(i => i.ToString(CultureInfo.InvariantCulture))),
                "Remediation Guidance", WGet(g, "remediation", "")
            )).ToList();

            return PFDict("headers", headers, "rows", rows, "numeric_columns", new[] { "Affected Count" },
                          "sheet_name", "Pre-Flight QA Gates",
                          "warning_rows", gates.Count(g => WS(WGet(g, "status")) != "Passed"));
        }

        // ------------------------------------------------------------------
        // BCF 2.1 Markup Generator
        // ------------------------------------------------------------------
        public static string DeterministicBcfGuid(string seed)
        {
            // The GUID comes from the MD5 of the UTF-8 seed, with a fixed fallback seed for null
            // or empty input. The same seed therefore always yields the same GUID, so regenerated
            // topics keep their identifiers.
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(seed) ? "veltavex-bcf" : seed));
                var hex = string.Concat(hashBytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
                // The 32 hex characters are laid out 8-4-4-4-12. Character 12 is replaced by the
                // version digit 4 and character 16 by "a", giving a version-4 UUID layout that
                // still comes from the hash.
                return hex.Substring(0, 8) + "-" + hex.Substring(8, 4) + "-4" + hex.Substring(13, 3) + "-a" + hex.Substring(17, 3) + "-" + hex.Substring(20, 12);
            }
        }

        /// <summary>
        /// BCF JSON-style vector with x, y and z keys.
        /// </summary>
        private static Dictionary<string, object> BcfVector(double x, double y, double z) =>
            PFDict("x", x, "y", y, "z", z);

        /// <summary>
        /// Takes a box in millimetres and returns a camera, view scale and six clipping planes in
        /// metres, so the box is padded by marginMm on every side.
        /// </summary>
        public static Dictionary<string, object> ComputeBcfCameraFromBoundsMm(Dictionary<string, object> bounds = null, double marginMm = 900.0)
        {
            bounds = bounds ?? new Dictionary<string, object>();
            var minV = new double[3];
            var maxV = new double[3];
            var center = new double[3];
            double diagSumSq = 0.0;
            var axes = new[] { "x", "y", "z" };

            for (int i = 0; i < 3; i++)
            {
                // Each bound gets the margin on both sides and is then scaled from mm to m. A
                // missing min defaults to 0, and a missing max defaults to 4000 for x and 3000 for
                // y and z.
                minV[i] = (WN(bounds, "min_" + axes[i], 0.0) - marginMm) * 0.001;
                maxV[i] = (WN(bounds, "max_" + axes[i], i == 0 ? 4000.0 : 3000.0) + marginMm) * 0.001;
                center[i] = 0.5 * (minV[i] + maxV[i]);
                // Any extent under 1.5 m is counted as 1.5 m, so a flat or tiny box still gets a
                // usable diagonal. With default bounds the extents are 5.8, 4.8 and 4.8 m, so the
                // diagonal is sqrt(79.72), about 8.93 m.
                diagSumSq += Math.Pow(Math.Max(maxV[i] - minV[i], 1.5), 2);
            }

            double diag = Math.Sqrt(diagSumSq);
            // The camera distance is 1.35 times the diagonal with a 3 m floor; the 8.93 m example
            // gives about 12.05 m. r3 is the per-axis component of a unit diagonal.
            double dist = Math.Max(diag * 1.35, 3.0);
            double r3 = 1.0 / Math.Sqrt(3.0);

            var clippings = new List<Dictionary<string, object>>();
            // One plane is added per box face: its origin is the face centre, and its normal
            // points outward, -1 on the min side and +1 on the max side.
            for (int i = 0; i < 3; i++)
            {
                for (int side = 0; side < 2; side++)
                {
                    var origin = (double[])center.Clone();
                    origin[i] = side == 0 ? minV[i] : maxV[i];
                    var normal = new double[] { 0, 0, 0 };
                    normal[i] = side == 0 ? -1.0 : 1.0;
                    clippings.Add(PFDict(
                        "location", BcfVector(WR(origin[0], 4), WR(origin[1], 4), WR(origin[2], 4)),
                        "direction", BcfVector(normal[0], normal[1], normal[2])
                    ));
                }
            }

            // The camera sits along the (+1, -1, +1) diagonal from the centre and looks back along
            // (-1, 1, -1)/sqrt(3). The up vector (-1, 1, 2)/sqrt(6) is a unit vector with a zero
            // dot product against that direction. Default bounds put the centre at (2.0, 1.5, 1.5)
            // and the camera near (8.96, -5.46, 8.46).
            return PFDict(
                "camera_view_point", BcfVector(WR(center[0] + dist * r3, 4), WR(center[1] - dist * r3, 4), WR(center[2] + dist * r3, 4)),
                "camera_direction", BcfVector(-r3, r3, -r3),
                "camera_up_vector", BcfVector(-1.0 / Math.Sqrt(6.0), 1.0 / Math.Sqrt(6.0), 2.0 / Math.Sqrt(6.0)),
                "view_to_world_scale", WR(Math.Max(diag, 2.0), 4),
                "clipping_planes", clippings,
                "target_centroid_m", BcfVector(WR(center[0], 4), WR(center[1], 4), WR(center[2], 4))
            );
        }

        /// <summary>
        /// Merges every geometry box of a group's warnings (or items) into one millimetre box. Each
        /// warning can supply a list under element_geometries and dictionary values under
        /// element_geometry.
        /// </summary>
        private static Dictionary<string, object> BcfBounds(Dictionary<string, object> group)
        {
            var pts = new List<double>[] { new List<double>(), new List<double>(), new List<double>() };
            foreach (var w in WDList(WOr(WGet(group, "warnings"), WGet(group, "items"))))
            {
                var geos = WDList(WGet(w, "element_geometries"));
                geos.AddRange(WDict(WGet(w, "element_geometry")).Values.OfType<Dictionary<string, object>>());
                foreach (var g in geos)
                {
                    var mn = WL(WOr(WGet(g, "bbox_min"), WGet(g, "min_pt")));
                    var mx = WL(WOr(WGet(g, "bbox_max"), WGet(g, "max_pt")));
                    // A box needs at least two coordinates in both corners, and at most three are
                    // used, so a 2D box adds x and y but nothing for z.
                    if (mn.Count >= 2 && mx.Count >= 2)
                    {
                        for (int k = 0; k < Math.Min(3, Math.Min(mn.Count, mx.Count)); k++)
                        {
                            pts[k].Add(WN(mn[k]));
                            pts[k].Add(WN(mx[k]));
                        }
                    }
                }
            }

            var res = new Dictionary<string, object>();
            var axes = new[] { "x", "y", "z" };
            for (int k = 0; k < 3; k++)
            {
                // Mins and maxes are taken over all collected corner values, so reversed corners
                // still give the right range. An axis with no data gets 0..4500, 0..3200 or
                // 0..3000 mm, and because all six keys are always set, the camera method's own
                // defaults never apply on this path.
                res["min_" + axes[k]] = pts[k].Count > 0 ? pts[k].Min() : 0.0;
                res["max_" + axes[k]] = pts[k].Count > 0 ? pts[k].Max() : (k == 0 ? 4500.0 : (k == 1 ? 3200.0 : 3000.0));
            }
            return res;
        }

        public static List<Dictionary<string, object>> BuildWarningBcfTopics(Dictionary<string, object> dashboard, int? maxTopics = 100, string groupMode = "by_signature")
        {
            dashboard = dashboard ?? new Dictionary<string, object>();
            var dashGroups = WDList(WOr(WGet(WDict(WGet(dashboard, "groups_by_mode")), groupMode), WGet(dashboard, "groups")));
            var topics = new List<Dictionary<string, object>>();

            // A null maxTopics takes every group, a negative value takes none, and the default 100
            // caps the count.
            foreach (var grp in dashGroups.Take(maxTopics.HasValue ? Math.Max(0, maxTopics.Value) : dashGroups.Count))
            {
                int idx = topics.Count + 1;
                // idx is 1-based; a group without group_id gets a three-digit fallback such as
                // GRP-001.
                var groupId = WS(WOr(WGet(grp, "group_id"), "GRP-" + idx.ToString("D3")));
                var modelIdentity = WS(dashboard, "model_identity");
                // The GUID seeds combine group mode, model identity (when present) and group ID.
                // Reruns on the same model and mode reproduce the same GUIDs, while another mode
                // or model yields different ones.
                var seedKey = groupMode + (modelIdentity.Length > 0 ? "::" + modelIdentity : "");
                var rawSev = WS(WOr(WGet(grp, "highest_severity"), WGet(grp, "severity"), "MEDIUM")).ToUpperInvariant();
                // CRITICAL maps to Critical, HIGH to Major and LOW to Minor; MEDIUM and any other
                // value map to Normal.
                var bcfPriority = rawSev == "CRITICAL" ? "Critical" : rawSev == "HIGH" ? "Major" : rawSev == "LOW" ? "Minor" : "Normal";
                var domainLabel = WS(WOr(WGet(grp, "domain_title_tr"), WGet(grp, "domain_label_tr"), WGet(grp, "domain_id"), "BIM Warning"));
                var groupTitle = WS(WOr(WGet(grp, "group_title"), WGet(grp, "title"), groupId));
                var elIds = WIds(grp);
                var warningsL = WDList(WOr(WGet(grp, "warnings"), WGet(grp, "items")));
                // The assignee is the most frequent trimmed owner, skipping blanks and
                // "Unassigned". Ties go to the ordinally smallest name, and an empty string is
                // used when no owner qualifies.
                var assignedTo = warningsL.Select(wm => WS(wm, "owner").Trim()).Where(o => o.Length > 0 && o != "Unassigned").GroupBy(o => o).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key).FirstOrDefault() ?? "";
                var sampleW = WDict(WOr(WGet(grp, "sample_warning"), WGet(grp, "representative_warning"), warningsL.FirstOrDefault(), PFDict("description", groupTitle, "element_ids", elIds.Take(4).ToList())));
                var strategy = WS(WOr(WGet(grp, "resolution_steps_tr"), WGet(grp, "remediation_guidance_tr"), "Modelde kontrol ediniz."));
                var bounds = BcfBounds(grp);
                // The description lists at most 20 element IDs, while the element_ids field keeps
                // them all.
                var desc = string.Join("\n", new[] {
                    "Veltavex Warning Intelligence BCF 2.1 Kaydi",
                    "Grup Kimligi: " + groupId + " (" + groupMode + ")",
                    "Teknik Alan: " + domainLabel,
                    "Siddet & Regen Etkisi: " + rawSev + " (Regen: " + SvgScalar(WGet(grp, "total_regen_penalty_ms", WGet(grp, "total_risk_score", 0))) + " ms)",
                    "Etkilenen Uyari / Tekil Eleman: " + WS(WGet(grp, "warning_count", 0)) + " / " + WS(WGet(grp, "unique_element_count", 0)),
                    "Onerilen Cozum Stratejisi: " + WS(WGet(grp, "auto_remediation_strategy", "MANUAL_COORDINATE_REVIEW")) + " - " + strategy,
                    "Ornek ElementId Listesi: " + string.Join(", ", elIds.Take(20).Select(id => id.ToString(CultureInfo.InvariantCulture))),
                });

                // The title keeps at most the first 90 characters of the group title, prefixed
                // with the raw severity. Topic and viewpoint GUIDs differ only by their seed
                // prefix.
                topics.Add(PFDict(
                    "index", idx,
                    "topic_guid", DeterministicBcfGuid("topic::" + seedKey + "::" + groupId),
                    "viewpoint_guid", DeterministicBcfGuid("viewpoint::" + seedKey + "::" + groupId),
                    "group_id", groupId,
                    "group_mode", groupMode,
                    "title", "[" + rawSev + "] " + groupTitle.Substring(0, Math.Min(90, groupTitle.Length)) + " (" + ((int)WN(grp, "warning_count", 0)).ToString() + " Uyari / " + ((int)WN(grp, "unique_element_count", 0)).ToString() + " Eleman)",
                    "topic_type", "WarningIntelligence",
                    "topic_status", "Open",
                    "priority", bcfPriority,
                    "severity", rawSev,
                    "domain_id", WGet(grp, "domain_id", "GENERAL_MODEL_HEALTH"),
                    "domain_label", domainLabel,
                    "assigned_to", assignedTo,
                    "labels", new[] { domainLabel, rawSev, WS(WOr(WGet(grp, "auto_remediation_strategy"), "REVIEW")) },
                    "description", desc,
                    "remediation_comment", strategy,
                    "element_ids", elIds,
                    "bounds_mm", bounds,
                    "camera", ComputeBcfCameraFromBoundsMm(bounds),
                    "svg_snapshot", RenderWarningPreviewSvg(sampleW)
                ));
            }
            return topics;
        }

        /// <summary>
        /// Writes one topic as a Markup element. topic_guid and viewpoint_guid are read with the
        /// indexer, so a topic missing either key throws KeyNotFoundException.
        /// </summary>
        public static string RenderBcfMarkupXml(Dictionary<string, object> topic)
        {
            var root = new XElement("Markup");
            var topicEl = new XElement("Topic",
                new XAttribute("Guid", topic["topic_guid"]),
                new XAttribute("TopicType", WGet(topic, "topic_type", "WarningIntelligence")),
                new XAttribute("TopicStatus", WGet(topic, "topic_status", "Open")));
            root.Add(topicEl);
            topicEl.Add(
                new XElement("ReferenceLink", "revit://warning-group/" + WS(WOr(WGet(topic, "group_id"), "GRP"))),
                new XElement("Title", WOr(WGet(topic, "title"), "Revit Model Warning Group")),
                new XElement("Priority", WOr(WGet(topic, "priority"), "Normal")),
                new XElement("Index", WGet(topic, "index", 1))
            );

            // Each label becomes its own Labels element.
            foreach (var lbl in WL(WGet(topic, "labels"))) topicEl.Add(new XElement("Labels", WS(lbl)));

            // Without creation_date, the current UTC time in ISO form is used, so repeated renders
            // differ in this value; the Comment reuses it.
            var createdIso = WS(WOr(WGet(topic, "creation_date"), DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)));
            topicEl.Add(
                new XElement("CreationDate", createdIso),
                new XElement("CreationAuthor", WOr(WGet(topic, "creation_author"), "Veltavex"))
            );
            // AssignedTo is written only when assigned_to is truthy, so an empty assignee leaves
            // no element.
            if (WTruthy(WGet(topic, "assigned_to"))) topicEl.Add(new XElement("AssignedTo", topic["assigned_to"]));
            topicEl.Add(new XElement("Description", WOr(WGet(topic, "description"), "")));

            // A Comment is added only when remediation text exists. Its GUID is derived from the
            // topic GUID, and it points at the same viewpoint.
            if (WTruthy(WGet(topic, "remediation_comment")))
            {
                root.Add(new XElement("Comment",
                    new XAttribute("Guid", DeterministicBcfGuid("comment::" + WS(topic, "topic_guid"))),
                    new XElement("Date", createdIso),
                    new XElement("Author", "Veltavex"),
                    new XElement("Comment", WS(topic, "remediation_comment")),
                    new XElement("Viewpoint", new XAttribute("Guid", topic["viewpoint_guid"]))
                ));
            }

            // The viewpoint file name is fixed. A Snapshot entry is added only when the topic has
            // a truthy snapshot_png key.
            var vpRef = new XElement("Viewpoints",
                new XAttribute("Guid", topic["viewpoint_guid"]),
                new XElement("Viewpoint", "viewpoint.bcfv"));
            if (WTruthy(WGet(topic, "snapshot_png"))) vpRef.Add(new XElement("Snapshot", "snapshot.png"));
            root.Add(vpRef);

            // The XML is returned without indentation.
            return root.ToString(SaveOptions.DisableFormatting);
        }
    }
}
