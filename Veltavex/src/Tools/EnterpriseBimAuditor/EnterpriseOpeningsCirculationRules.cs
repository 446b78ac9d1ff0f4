/*
 * Audits building-model records, each passed as a string-keyed dictionary, and returns result
 * dictionaries. Openings, circulation and curtain-wall elements each get a rule pass that appends
 * findings through the shared Finding/Add helpers. The findings are then sorted by severity, a
 * secondary string key and element id, and the pass is scored by weighted deductions. Egress,
 * stair comfort and glass yield evaluators return simpler summaries without findings. The helpers
 * read loosely typed values with truthiness rules, so missing, empty, false or zero values fall
 * back to defaults, and no state is kept between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static class EnterpriseOpeningsCirculationRules
{
    /// <summary>
    /// Returns the stored value even when it is null if the key exists; the fallback applies only
    /// when the key is absent.
    /// </summary>
    private static object? G(IDictionary<string, object?> r, string k, object? fallback = null) => r.TryGetValue(k, out var a) ? a : fallback;
    /// <summary>
    /// Truthiness test: null is false, a bool is itself, a string or collection is true when
    /// non-empty, a non-convertible object is true, and any other convertible is true when it is
    /// nonzero as a double.
    /// </summary>
    private static bool T(object? v) => v != null && (v is bool b ? b : v is string s ? s.Length > 0 : v is ICollection c ? c.Count > 0 : v is not IConvertible || Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0);
    private static double Num(object? v) => T(v) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0;
    private static double N(IDictionary<string, object?> r, string k) => Num(G(r, k));
    /// <summary>
    /// An explicit zero is falsy and also gets the fallback, so riser_height_mm = 0 reads as 170 in
    /// EvaluateComfort.
    /// </summary>
    private static double D(IDictionary<string, object?> r, string k, double fallback) => T(G(r, k)) ? Num(G(r, k)) : fallback;
    /// <summary>
    /// Bypasses T: null becomes 0 and true becomes 1. A non-numeric string makes Convert.ToInt64
    /// throw.
    /// </summary>
    private static long Id(IDictionary<string, object?> r, string k = "element_id") => Convert.ToInt64(G(r, k) ?? 0, CultureInfo.InvariantCulture);
    /// <summary>
    /// A falsy value yields the fallback, and trimming is applied to the fallback as well.
    /// </summary>
    private static string S(IDictionary<string, object?> r, string k, string fallback = "", bool trim = true) { var v = G(r, k); var s = T(v) ? PyText.Str(v) : fallback; return trim ? s.Trim() : s; }
    /// <summary>
    /// Rounds with PyText.Round before fixed-point formatting, so message text and the stored
    /// rounded values come from the same rounding.
    /// </summary>
    private static string F(double v, int digits) => PyText.Round(v, digits).ToString("F" + digits, CultureInfo.InvariantCulture);
    /// <summary>
    /// A null sequence becomes empty, and items that are not string-keyed dictionaries are skipped
    /// silently.
    /// </summary>
    private static IEnumerable<IDictionary<string, object?>> Rows(IEnumerable<object?>? rows) => (rows ?? []).OfType<IDictionary<string, object?>>();
    /// <summary>
    /// Every finding carries both a scalar element_id and a one-item element_ids list with the same
    /// id.
    /// </summary>
    private static Dictionary<string, object?> Finding(string rule, string severity, long id, string category, string message) => new() { ["rule_id"] = rule, ["severity"] = severity, ["element_id"] = id, ["element_ids"] = new List<long> { id }, ["category"] = category, ["message"] = message };
    /// <summary>
    /// Severity rank is 0 for "error", 1 for "warning" and 2 for anything else, including "info".
    /// Each finding must contain the secondary key or the indexer throws; both callers pass keys
    /// their findings always set.
    /// </summary>
    private static List<Dictionary<string, object?>> Sort(List<Dictionary<string, object?>> rows, string secondary) => rows.OrderBy(r => r["severity"] as string == "error" ? 0 : r["severity"] as string == "warning" ? 1 : 2).ThenBy(r => r[secondary] as string, StringComparer.Ordinal).ThenBy(r => Id(r)).ToList();

    /// <summary>
    /// Runs two passes. The first classifies each record and gathers head heights per level to
    /// derive a datum. The second applies the host, sill, width, fire-rating and head-variance
    /// rules against those datums.
    /// </summary>
    public static Dictionary<string, object?> AuditOpenings(IEnumerable<object?>? records, double headTolerance = .05, double maxHeadDelta = .82, double minDoorWidth = 2.46, double maxDoorSill = .082)
    {
        // Zero arguments are replaced by the defaults, so a threshold cannot be switched off by
        // passing 0; negative values are kept as given.
        headTolerance = headTolerance == 0 ? .05 : headTolerance;
        maxHeadDelta = maxHeadDelta == 0 ? .82 : maxHeadDelta;
        minDoorWidth = minDoorWidth == 0 ? 2.46 : minDoorWidth;
        maxDoorSill = maxDoorSill == 0 ? .082 : maxDoorSill;
        var rows = new List<(IDictionary<string, object?> Row, long Id, string Category, string Level)>();
        var heads = new Dictionary<string, List<double>>(StringComparer.Ordinal);
        var datum = new Dictionary<string, double>(StringComparer.Ordinal);
        int doors = 0, windows = 0, unhosted = 0, sills = 0, heightIssues = 0, fire = 0, narrow = 0;
        var findings = new List<Dictionary<string, object?>>();
        var sillIds = new List<long>(); var proposals = new List<Dictionary<string, object?>>();
        foreach (var r in Rows(records))
        {
            // Category defaults to "Doors" and is lowercased only for the substring test below.
            var id = Id(r); var cat = S(r, "category", "Doors").ToLowerInvariant(); var level = S(r, "level_name", "Unassigned");
            // Any category that does not contain either window substring counts as a door, unknown
            // categories included.
            bool window = cat.Contains("window") || cat.Contains("pencere"); if (window) windows++; else doors++;
            rows.Add((r, id, window ? "Windows" : "Doors", level));
            // Head heights that are missing or at most 0.1 are left out of the datum sample.
            var head = G(r, "head_height_ft"); if (head != null && Num(head) > .1) { if (!heads.TryGetValue(level, out var hs)) { hs = []; heads[level] = hs; } hs.Add(Num(head)); }
        }
        // Levels with fewer than two usable heads get no datum, so the variance rule later skips
        // them.
        foreach (var kv in heads.Where(h => h.Value.Count >= 2))
        {
            var buckets = new Dictionary<double, int>();
            // Snaps each head height to a 0.02 multiple: 7.004 / 0.02 = 350.2, which rounds to
            // 350, giving a bucket of 7.0.
            foreach (var h in kv.Value) { var b = PyText.Round(h / 0.02, 0) * 0.02; buckets.TryGetValue(b, out var c); buckets[b] = c + 1; }
            // The most frequent bucket wins, and ties go to the lowest height. For example, heads
            // 7.0, 7.0, 6.8 give 7.0, while 7.0, 6.8 give 6.8.
            datum[kv.Key] = buckets.OrderByDescending(p => p.Value).ThenBy(p => p.Key).First().Key;
        }
        foreach (var item in rows)
        {
            var r = item.Row; var (id, cat, level) = (item.Id, item.Category, item.Level);
            // Dropping the last character turns "Doors" into "Door" and "Windows" into "Window"
            // for messages. The family name is left untrimmed.
            string family = S(r, "family_type", "Unnamed", false); string kind = cat[..^1];
            double sill = N(r, "sill_height_ft"); var head = G(r, "head_height_ft"); var width = G(r, "width_ft");
            // Both fire ratings are trimmed, so whitespace-only values count as absent.
            var host = G(r, "host_id"); bool exterior = T(G(r, "is_exterior", false)); string rating = S(r, "host_fire_rating"), orating = S(r, "opening_fire_rating");
            // A missing, falsy or non-positive host_id counts as unhosted, and the rule applies to
            // doors and windows alike.
            if (host == null || Convert.ToInt64(T(host) ? host : 0, CultureInfo.InvariantCulture) <= 0) { unhosted++; Add(findings, "OPENING_UNHOSTED", "error", kind + " #" + id + " (" + family + ") on '" + level + "' has no valid host wall.", id, cat, level); }
            if (cat == "Doors")
            {
                // Sills below -0.01 are always flagged. Interior doors are also flagged when
                // |sill| > maxDoorSill, so 0.1 is flagged on an interior door but not on an
                // exterior one. Add returns the finding so the extra field can be attached.
                if (sill < -.01 || (!exterior && Math.Abs(sill) > maxDoorSill)) { sills++; sillIds.Add(id); Add(findings, "DOOR_NONZERO_SILL", "warning", "Door #" + id + " (" + family + ") on '" + level + "' has unexpected sill offset (" + F(sill, 3) + " ft).", id, cat, level)["sill_height_ft"] = PyText.Round(sill, 4); }
                // A missing width, or one at most 0.01, is treated as unknown and not checked.
                if (width != null && Num(width) > .01 && Num(width) < minDoorWidth) { narrow++; Add(findings, "DOOR_NARROW_CLEAR_WIDTH", "warning", "Door #" + id + " (" + family + ") width (" + F(Num(width), 2) + " ft) is below minimum threshold (" + F(minDoorWidth, 2) + " ft).", id, cat, level)["width_ft"] = PyText.Round(Num(width), 4); }
            }
            else if (sill < -.01) { sills++; Add(findings, "WINDOW_NEGATIVE_SILL", "error", "Window #" + id + " (" + family + ") on '" + level + "' has negative sill height (" + F(sill, 3) + " ft).", id, cat, level)["sill_height_ft"] = PyText.Round(sill, 4); }
            // Fires only when the host wall has a rating and the opening's own rating is empty
            // after trimming.
            if (rating.Length > 0 && orating.Length == 0) { fire++; Add(findings, "OPENING_FIRE_RATING_MISSING", "error", kind + " #" + id + " (" + family + ") is hosted in a fire-rated wall ('" + rating + "') but has no Fire Rating assigned.", id, cat, level)["host_fire_rating"] = rating; }
            // Flags only deltas inside (headTolerance, maxHeadDelta]. With a datum of 7.0, a head
            // of 7.03 passes, 7.5 is flagged, and 8.0 (delta 1.0) is ignored. findings[^1] is the
            // finding Add just appended.
            if (datum.TryGetValue(level, out var expected) && head != null && Num(head) > .1) { var delta = Math.Abs(Num(head) - expected); if (headTolerance < delta && delta <= maxHeadDelta) { heightIssues++; proposals.Add(new() { ["element_id"] = id, ["category"] = cat, ["level_name"] = level, ["current_head_ft"] = PyText.Round(Num(head), 4), ["target_head_ft"] = PyText.Round(expected, 4), ["delta_ft"] = PyText.Round(delta, 4) }); Add(findings, "LEVEL_HEAD_HEIGHT_VARIANCE", "warning", kind + " #" + id + " head height (" + F(Num(head), 3) + " ft) deviates from '" + level + "' datum (" + F(expected, 3) + " ft) by " + F(delta, 3) + " ft.", id, cat, level)["head_height_ft"] = PyText.Round(Num(head), 4); findings[^1]["target_head_ft"] = PyText.Round(expected, 4); } }
        }
        // Sorted by level_name second, which every opening finding has because each one comes
        // through Add.
        findings = Sort(findings, "level_name");
        // Any unhosted or fire-rating finding makes the status "critical". The score floors at 0,
        // so one unhosted plus two sill issues gives 100 - 15 - 10 = 75. With no records the score
        // is 100. Door ids for sill reset are deduplicated and sorted.
        return new() { ["status"] = findings.Count == 0 ? "healthy" : unhosted + fire > 0 ? "critical" : "Needs Attention", ["score"] = doors + windows > 0 ? Math.Max(0, PyText.Round(100 - 15 * unhosted - 12 * fire - 5 * sills - 4 * heightIssues - 4 * narrow, 1)) : 100, ["metrics"] = new Dictionary<string, object?> { ["total_openings"] = doors + windows, ["door_count"] = doors, ["window_count"] = windows, ["unhosted_count"] = unhosted, ["sill_issue_count"] = sills, ["head_issue_count"] = heightIssues, ["fire_rating_issue_count"] = fire, ["narrow_door_count"] = narrow, ["finding_count"] = findings.Count }, ["remediation"] = new Dictionary<string, object?> { ["sill_reset_door_ids"] = sillIds.Distinct().OrderBy(x => x).ToList(), ["head_alignment_proposals"] = proposals }, ["findings"] = findings };
    }

    /// <summary>
    /// Unlike AuditOpenings, zero thresholds are used as given and are not replaced by defaults.
    /// </summary>
    public static Dictionary<string, object?> AuditCirculation(IEnumerable<object?>? stairRecords = null, IEnumerable<object?>? railingRecords = null, IEnumerable<object?>? rampRecords = null, double maxRiser = .607, double minTread = .885, double minBlondel = 1.935, double maxBlondel = 2.165, double minRailing = 2.95, double maxRampSlope = .0834)
    {
        // The inputs are materialized, so the metric counts include non-dictionary entries that
        // Rows skips.
        var stairs = (stairRecords ?? []).ToList(); var railings = (railingRecords ?? []).ToList(); var ramps = (rampRecords ?? []).ToList();
        var findings = new List<Dictionary<string, object?>>(); int si = 0, ri = 0, rr = 0, critical = 0;
        foreach (var r in Rows(stairs))
        {
            long id = Id(r); long actual = Id(r, "actual_risers_count"), desired = Id(r, "desired_risers_count"); string name = S(r, "name", "Stair"); double riser = N(r, "actual_riser_height_ft"), tread = N(r, "actual_tread_depth_ft");
            // Fires only when both counts are positive and differ. Each error here also increments
            // critical.
            if (actual > 0 && desired > 0 && actual != desired) { si++; critical++; findings.Add(Finding("STAIR_RISER_COUNT_MISMATCH", "error", id, "Stairs", "Stair #" + id + " ('" + name + "') has " + actual + " actual risers vs " + desired + " desired risers.")); }
            // Uses 2R+T. R = 0.6 and T = 0.9 give 2.1, which is within range, so there is no
            // finding. R = 0.65 exceeds maxRiser and is flagged even though 2R+T = 2.2 is only
            // slightly high. Values at most 0.05 are treated as unknown.
            if (riser > .05 && tread > .05) { double blondel = riser * 2 + tread; if (riser > maxRiser || tread < minTread || blondel < minBlondel || blondel > maxBlondel) { si++; var rr2 = Finding("STAIR_BLONDEL_ERGONOMICS", "warning", id, "Stairs", "Stair #" + id + " ('" + name + "') ergonomics out of range: R=" + F(riser, 3) + " ft, T=" + F(tread, 3) + " ft, 2R+T=" + F(blondel, 3) + " ft (target " + F(minBlondel, 3) + "-" + F(maxBlondel, 3) + " ft)."); rr2["blondel_ft"] = PyText.Round(blondel, 4); rr2["riser_ft"] = PyText.Round(riser, 4); rr2["tread_ft"] = PyText.Round(tread, 4); findings.Add(rr2); } }
            // Only an actual bool false triggers the rule, so a missing or string value leaves it
            // off. The larger of the two riser counts must be at least 4.
            var has = G(r, "has_railing"); if (has is bool b && !b && Math.Max(actual, desired) >= 4) { si++; findings.Add(Finding("STAIR_MISSING_RAILING", "warning", id, "Stairs", "Stair #" + id + " ('" + name + "') has " + Math.Max(actual, desired) + " risers but no associated railing.")); }
        }
        foreach (var r in Rows(railings))
        {
            long id = Id(r); string name = S(r, "name", "Railing"); double height = N(r, "top_rail_height_ft");
            // Heights at most 0.05 are treated as unknown rather than low.
            if (height > .05 && height < minRailing) { ri++; critical++; var f = Finding("RAILING_LOW_GUARD_HEIGHT", "error", id, "Railings", "Railing #" + id + " ('" + name + "') guard height (" + F(height, 2) + " ft) is below minimum (" + F(minRailing, 2) + " ft)."); f["top_rail_height_ft"] = PyText.Round(height, 4); findings.Add(f); }
            // Applies only when requires_host is truthy, and a missing host_id reads as 0.
            if (T(G(r, "requires_host", false)) && Id(r, "host_id") <= 0) { ri++; findings.Add(Finding("RAILING_UNHOSTED", "warning", id, "Railings", "Railing #" + id + " ('" + name + "') is unhosted.")); }
        }
        foreach (var r in Rows(ramps))
        {
            long id = Id(r); string name = S(r, "name", "Ramp"); double slope = N(r, "slope_ratio");
            // A missing slope reads as 0 and passes. A slope of 0.1 exceeds the default 0.0834 and
            // counts as critical.
            if (slope > maxRampSlope) { rr++; critical++; var f = Finding("RAMP_EXCESSIVE_SLOPE", "error", id, "Ramps", "Ramp #" + id + " ('" + name + "') slope (" + F(slope, 4) + ") exceeds maximum accessible slope (" + F(maxRampSlope, 4) + ")."); f["slope_ratio"] = PyText.Round(slope, 4); findings.Add(f); }
        }
        findings = Sort(findings, "category");
        // Every error finding in this method increments critical, so findings.Count - critical is
        // the warning count. One error and two warnings give 100 - 15 - 12 = 73.
        return new() { ["status"] = findings.Count == 0 ? "healthy" : critical > 0 ? "critical" : "Needs Attention", ["score"] = stairs.Count + railings.Count + ramps.Count > 0 ? Math.Max(0, PyText.Round(100 - critical * 15 - (findings.Count - critical) * 6, 1)) : 100, ["metrics"] = new Dictionary<string, object?> { ["stair_count"] = stairs.Count, ["railing_count"] = railings.Count, ["ramp_count"] = ramps.Count, ["stair_issue_count"] = si, ["railing_issue_count"] = ri, ["ramp_issue_count"] = rr, ["finding_count"] = findings.Count }, ["findings"] = findings };
    }

    public static Dictionary<string, object?> AuditCurtain(IEnumerable<object?>? wallRecords = null, IEnumerable<object?>? panelRecords = null, IEnumerable<object?>? mullionRecords = null, double minPanelDimension = .492, double minPanelArea = .538, double modularStep = .164042, double nearModuleMin = .0065, double nearModuleMax = .049, double minMullion = .164)
    {
        var walls = (wallRecords ?? []).ToList(); var panels = (panelRecords ?? []).ToList(); var mullions = (mullionRecords ?? []).ToList();
        var findings = new List<Dictionary<string, object?>>(); var sizes = new HashSet<(double W, double H)>(); int degenerate = 0, sliver = 0, nonModular = 0, micro = 0, empty = 0;
        // Only the module step is defaulted on zero, because it is used as a divisor.
        double module = modularStep == 0 ? .164042 : modularStep;
        // A missing panel_count reads as 0, so the wall is reported as empty.
        foreach (var r in Rows(walls)) { long id = Id(r, "wall_id"); if (Id(r, "panel_count") <= 0) { empty++; findings.Add(Finding("CW_EMPTY_PANEL_GRID", "warning", id, "Walls", "Curtain wall #" + id + " ('" + S(r, "name", "Curtain Wall") + "') contains 0 curtain panels.")); } }
        foreach (var r in Rows(panels))
        {
            // The area falls back to w*h only when the key is absent. A key present with null or 0
            // reads as 0 and makes the panel degenerate.
            long id = Id(r, "panel_id"); string name = S(r, "name", "Curtain Panel"); double w = N(r, "width_ft"), h = N(r, "height_ft"), a = Num(G(r, "area_sqft", w * h));
            // Unique sizes use dimensions rounded to 2 decimals and are collected before the
            // degenerate and sliver checks.
            if (w > .01 && h > .01) sizes.Add((PyText.Round(w, 2), PyText.Round(h, 2)));
            // continue keeps a degenerate panel from also being reported as sliver or non-modular.
            if (a <= .001 || w <= .01 || h <= .01) { degenerate++; findings.Add(Finding("CW_DEGENERATE_PANEL", "error", id, "Curtain Panels", "Curtain panel #" + id + " ('" + name + "') has degenerate geometry (W=" + F(w, 3) + " ft, H=" + F(h, 3) + " ft, A=" + F(a, 3) + " sq.ft).")); continue; }
            if (w < minPanelDimension || h < minPanelDimension || a < minPanelArea) { sliver++; var f = Finding("CW_SLIVER_PANEL", "warning", id, "Curtain Panels", "Curtain panel #" + id + " ('" + name + "') is a sliver panel (W=" + F(w, 2) + " ft, H=" + F(h, 2) + " ft, A=" + F(a, 2) + " sq.ft)."); f["width_ft"] = PyText.Round(w, 4); f["height_ft"] = PyText.Round(h, 4); f["area_sqft"] = PyText.Round(a, 4); findings.Add(f); continue; }
            // With a module of 0.164042 and w = 3.3: 3.3 / 0.164042 ≈ 20.12, which rounds to 20,
            // giving 3.28084. The delta is ≈ 0.0192, inside (0.0065, 0.049], so an info finding
            // results.
            double suggested = PyText.Round(w / module, 0) * module, delta = Math.Abs(w - suggested);
            if (nearModuleMin < delta && delta <= nearModuleMax) { nonModular++; var f = Finding("CW_NON_MODULAR_PANEL_WIDTH", "info", id, "Curtain Panels", "Curtain panel #" + id + " ('" + name + "') width (" + F(w, 3) + " ft) is " + F(delta, 3) + " ft off nearest modular increment (" + F(suggested, 3) + " ft)."); f["width_ft"] = PyText.Round(w, 4); f["suggested_modular_width_ft"] = PyText.Round(suggested, 4); findings.Add(f); }
        }
        // A zero or missing length is skipped, so only positive lengths below minMullion are
        // fragments.
        foreach (var r in Rows(mullions)) { long id = Id(r, "mullion_id"); double len = N(r, "length_ft"); if (0 < len && len < minMullion) { micro++; var f = Finding("CW_MICRO_MULLION_FRAGMENT", "warning", id, "Curtain Wall Mullions", "Mullion #" + id + " ('" + S(r, "name", "Mullion") + "') is a micro fragment (" + F(len, 3) + " ft < " + F(minMullion, 3) + " ft)."); f["length_ft"] = PyText.Round(len, 4); findings.Add(f); } }
        findings = Sort(findings, "category");
        // Only degenerate panels make the status "critical". Info findings still subtract 2 points
        // each.
        return new() { ["status"] = findings.Count == 0 ? "healthy" : degenerate > 0 ? "critical" : "Needs Attention", ["score"] = walls.Count + panels.Count + mullions.Count > 0 ? Math.Max(0, PyText.Round(100 - 15 * degenerate - 6 * sliver - 5 * micro - 5 * empty - 2 * nonModular, 1)) : 100, ["metrics"] = new Dictionary<string, object?> { ["curtain_wall_count"] = walls.Count, ["panel_count"] = panels.Count, ["mullion_count"] = mullions.Count, ["unique_panel_size_count"] = sizes.Count, ["degenerate_panel_count"] = degenerate, ["sliver_panel_count"] = sliver, ["non_modular_panel_count"] = nonModular, ["micro_mullion_count"] = micro, ["empty_wall_count"] = empty, ["finding_count"] = findings.Count }, ["findings"] = findings };
    }

    /// <summary>
    /// Checks each door record for egress swing and panic hardware. Only doors marked as exits or
    /// at or above the occupant limit are checked.
    /// </summary>
    public static Dictionary<string, object?> AuditEgress(IEnumerable<object?>? records = null, int occupantThreshold = 50)
    {
        // The limit is never below 10 (a threshold of 5 becomes 10), and 0 becomes 50.
        var rows = (records ?? []).ToList(); var violations = new List<Dictionary<string, object?>>(); int i = 0; int limit = Math.Max(10, occupantThreshold == 0 ? 50 : occupantThreshold);
        // i counts every record, so the fallback id is the 1-based position even when earlier
        // items were skipped. swings_with_egress defaults to true, so a missing value raises no
        // swing issue. A record becomes a violation only if it collected at least one issue.
        foreach (var raw in rows) { i++; if (raw is not IDictionary<string, object?> r) continue; var id = G(r, "door_id"); if (!T(id)) id = G(r, "element_id"); if (!T(id)) id = i; long load = Id(r, "occupant_load"); bool exit = T(G(r, "is_exit_door", false)), swing = T(G(r, "swings_with_egress", true)), panic = T(G(r, "has_panic_hardware", false)); if (!exit && load < limit) continue; var issues = new List<string>(); if (!swing) issues.Add("Kaçış kapısı kaçış yönüne (dışarı) açılmıyor"); if (load >= limit && !panic) issues.Add("Kullanıcı yükü " + load + " >= " + limit + " olduğu halde Panik Bar tanımlı değil"); if (issues.Count > 0) violations.Add(new() { ["door_id"] = id, ["occupant_load"] = load, ["swings_with_egress"] = swing, ["has_panic_hardware"] = panic, ["issues"] = issues }); }
        // evaluated_count includes non-dictionary entries and doors skipped by the exit/load
        // filter.
        return new() { ["evaluated_count"] = rows.Count, ["violation_count"] = violations.Count, ["violations"] = violations };
    }

    /// <summary>
    /// Works in millimetres. Zero limits fall back to 600, 650 and 2100.
    /// </summary>
    public static Dictionary<string, object?> EvaluateComfort(IEnumerable<object?>? records = null, double minBlondel = 600, double maxBlondel = 650, double minHeadroom = 2100)
    {
        minBlondel = minBlondel == 0 ? 600 : minBlondel; maxBlondel = maxBlondel == 0 ? 650 : maxBlondel; minHeadroom = minHeadroom == 0 ? 2100 : minHeadroom;
        var results = new List<Dictionary<string, object?>>(); int i = 0, nonCompliant = 0;
        // Missing or zero inputs default to 170, 280 and 2200, which gives a compliant blondel of
        // 620. A riser of 180 with a tread of 250 gives 610, which is OK, and a recommended tread
        // of 630 - 360 = 270.
        foreach (var raw in records ?? []) { i++; if (raw is not IDictionary<string, object?> r) continue; var id = G(r, "stair_id"); if (!T(id)) id = G(r, "element_id"); if (!T(id)) id = i; double riser = D(r, "riser_height_mm", 170), tread = D(r, "tread_depth_mm", 280), head = D(r, "headroom_mm", 2200), blondel = PyText.Round(2 * riser + tread, 1); bool blondelOk = minBlondel <= blondel && blondel <= maxBlondel, headOk = head >= minHeadroom; if (!(blondelOk && headOk)) nonCompliant++; results.Add(new() { ["stair_id"] = id, ["riser_height_mm"] = riser, ["tread_depth_mm"] = tread, ["blondel_2r_plus_b_mm"] = blondel, ["headroom_mm"] = head, ["blondel_ok"] = blondelOk, ["headroom_ok"] = headOk, ["compliant"] = blondelOk && headOk, ["recommended_tread_depth_mm"] = PyText.Round(630 - 2 * riser, 1) }); }
        return new() { ["stair_count"] = results.Count, ["non_compliant_count"] = nonCompliant, ["rows"] = results };
    }

    /// <summary>
    /// Jumbo sheet sides are at least 1000 mm, and 0 falls back to 3210 × 6000.
    /// </summary>
    public static Dictionary<string, object?> CalculateGlassYield(IEnumerable<object?>? records = null, double jumboWidth = 3210, double jumboHeight = 6000)
    {
        double jw = Math.Max(1000, jumboWidth == 0 ? 3210 : jumboWidth), jh = Math.Max(1000, jumboHeight == 0 ? 6000 : jumboHeight); double net = 0; var oversized = new List<object?>(); var sizes = new Dictionary<string, int>(StringComparer.Ordinal); int count = 0, i = 0;
        // The panel may be rotated, since the shorter side is compared with the sheet width and
        // the longer side with the sheet height. Size keys are rounded to whole mm and keep
        // orientation, so 1200x2800 and 2800x1200 are counted as different sizes.
        foreach (var raw in records ?? []) { i++; if (raw is not IDictionary<string, object?> r) continue; var id = G(r, "element_id"); if (!T(id)) id = i; double w = D(r, "width_mm", 1200), h = D(r, "height_mm", 2800); net += w * h / 1000000; if (Math.Min(w, h) > jw || Math.Max(w, h) > jh) oversized.Add(id); string key = ((long)PyText.Round(w, 0)).ToString(CultureInfo.InvariantCulture) + "x" + ((long)PyText.Round(h, 0)).ToString(CultureInfo.InvariantCulture); sizes.TryGetValue(key, out var c); sizes[key] = c + 1; count++; }
        // Net area is scaled by 1.14 before dividing by the sheet area and rounding up. 30 m²
        // becomes 34.2, and 34.2 / 19.26 ≈ 1.78 gives 2 sheets.
        var required = net * 1.14; long jumbos = net > 0 ? (long)Math.Ceiling(required / (jw * jh / 1000000)) : 0;
        return new() { ["panel_count"] = count, ["unique_cut_sizes"] = sizes.Count, ["net_glass_area_m2"] = PyText.Round(net, 2), ["required_jumbo_sheets"] = jumbos, ["oversized_panel_ids"] = oversized };
    }

    /// <summary>
    /// Sets level_name, which Sort in AuditOpenings needs, and returns the stored finding so
    /// callers can attach rule-specific fields.
    /// </summary>
    private static Dictionary<string, object?> Add(List<Dictionary<string, object?>> findings, string rule, string severity, string message, long id, string category, string level) { var f = Finding(rule, severity, id, category, message); f["level_name"] = level; findings.Add(f); return f; }
}
