/*
 * Audits electrical panel and circuit records held as string-keyed dictionaries. Normalize cleans
 * a raw record and rounds its numbers. Evaluate runs checks on one record, collecting findings and
 * the names of fields it could not read: panel assignment and voltage drop for circuits, and
 * capacity, phase balance and spare poles for every other kind. Audit evaluates each record and
 * turns the severity counts into a readiness score and a status. It can also attach rebalance
 * candidates and a Markdown summary. Every method treats a record whose record_kind is empty as a
 * panel, through the same Or fallback.
 */
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static class EnterpriseElectricalRules
{
    /// <summary>
    /// Parses through OptionalFloat, so a null parse stays null. Otherwise the value is rounded to
    /// a whole number, and the checked cast throws OverflowException rather than wrapping when that
    /// number falls outside the long range.
    /// </summary>
    static long? Integer(object raw)
    {
        var value = EnterpriseEvidence.OptionalFloat(raw);
        return value is null ? null : checked((long)PyText.Round(value.Value, 0));
    }

    /// <summary>
    /// Returns null when OptionalFloat cannot read the value; otherwise it rounds to the given
    /// number of digits.
    /// </summary>
    static double? Rounded(object raw, int digits)
    {
        var value = EnterpriseEvidence.OptionalFloat(raw);
        return value is null ? null : PyText.Round(value.Value, digits);
    }

    /// <summary>
    /// Gives the largest deviation of any phase from the mean, as a percentage of that mean, after
    /// clamping negative loads to zero. For example, 10, 10 and 16 give a mean of 12 and a largest
    /// deviation of 4, so the result is 33.33. When the clamped total is zero, it returns 0 so that
    /// there is no division by zero.
    /// </summary>
    public static double PhaseImbalance(double a, double b, double c)
    {
        double[] phases = { Math.Max(0, a), Math.Max(0, b), Math.Max(0, c) };
        double total = phases.Sum();
        if (total <= 0)
            return 0.0;
        double avg = total / 3.0;
        return PyText.Round(phases.Max(v => Math.Abs(v - avg)) / avg * 100.0, 2);
    }

    /// <summary>
    /// Builds a cleaned record. Text fields go through CleanText, and numbers are rounded per unit:
    /// kVA to 3 places, percent and length to 2, and VA, V and W to 1. The exception filter lets
    /// only conversion failures leave element_id at 0; any other exception still propagates.
    /// </summary>
    public static Dictionary<string, object?> Normalize(IDictionary<string, object?> input)
    {
        long elementId = 0;
        try
        {
            elementId = Convert.ToInt64(EnterpriseEvidence.Get(input, "element_id", 0), System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
        }
        var result = new Dictionary<string, object?>
        {
            ["element_id"] = elementId,
            ["record_kind"] = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(input, "record_kind"), () => "panel")).Trim().ToLowerInvariant(),
        };
        foreach (var field in new[] { "name", "level_name", "panel_name", "circuit_number", "phase_label" })
            result[field] = EnterpriseEvidence.CleanText(EnterpriseEvidence.Get(input, field));
        foreach (var field in new[] { "rated_capacity_kva", "demand_load_kva", "phase_a_kva", "phase_b_kva", "phase_c_kva" })
            result[field] = Rounded(EnterpriseEvidence.Get(input, field), 3);
        foreach (var field in new[] { "voltage_drop_pct", "wire_length_m" })
            result[field] = Rounded(EnterpriseEvidence.Get(input, field), 2);
        foreach (var field in new[] { "apparent_load_va", "voltage_v", "true_load_w" })
            result[field] = Rounded(EnterpriseEvidence.Get(input, field), 1);
        var maxPoles = Integer(EnterpriseEvidence.Get(input, "max_poles"));
        var usedPoles = Integer(EnterpriseEvidence.Get(input, "used_poles"));
        // Stored pole counts are clamped at zero. The spare count is computed from the unclamped
        // values and then clamped, so 24 max with 30 used gives 0 spare.
        result["max_poles"] = maxPoles is null ? null : Math.Max(0, maxPoles.Value);
        result["used_poles"] = usedPoles is null ? null : Math.Max(0, usedPoles.Value);
        result["spare_poles"] = (maxPoles is null || usedPoles is null)
            ? null
            : Math.Max(0, maxPoles.Value - usedPoles.Value);
        result["poles"] = Integer(EnterpriseEvidence.Get(input, "poles"));
        // Reads the phase values already rounded to 3 places in result, and stays null unless all
        // three phases parsed.
        result["phase_imbalance_pct"] = Phases.Any(p => result[p] is null)
            ? null
            : PhaseImbalance(EnterpriseEvidence.N(result[Phases[0]]), EnterpriseEvidence.N(result[Phases[1]]), EnterpriseEvidence.N(result[Phases[2]]));
        return result;
    }

    /// <summary>
    /// Works on the raw record, not on Normalize output. Thresholds: maxUtilization is a fraction
    /// of rated capacity, maxImbalance and maxVoltageDrop are percentages, and minSpare is a count
    /// of poles. The kind is lowercased but not trimmed here.
    /// </summary>
    public static Dictionary<string, object?> Evaluate(
        IDictionary<string, object?> record,
        double maxUtilization = 0.8,
        double maxImbalance = 15.0,
        int minSpare = 4,
        double maxVoltageDrop = 3.0)
    {
        var kind = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(record, "record_kind")
            , () => "panel")).ToLowerInvariant();
        var findings = new List<Dictionary<string, object?>>();
        var missing = new List<string>();
        int checksRun = 0;

        if (kind == "circuit")
        {
            var label = EnterpriseEvidence.Or(
                () => EnterpriseEvidence.Get(record, "circuit_number"),
                () => EnterpriseEvidence.Get(record, "name"),
                () => EnterpriseEvidence.Get(record, "element_id"));
            // The panel-assignment check always counts as run. A circuit is therefore always
            // verifiable, even when voltage drop is missing.
            checksRun++;
            if (EnterpriseEvidence.CleanText(EnterpriseEvidence.Get(record, "panel_name")).Length == 0)
            {
                findings.Add(new Dictionary<string, object?>
                {
                    ["kind"] = "unassigned_electrical_circuit",
                    ["severity"] = "critical",
                    ["element_id"] = EnterpriseEvidence.Get(record, "element_id", 0),
                    ["name"] = EnterpriseEvidence.Get(record, "name", ""),
                    ["message"] = PyText.Format("Electrical circuit '{}' is not assigned to any distribution panel.", label),
                });
            }
            var voltageDrop = EnterpriseEvidence.OptionalFloat(EnterpriseEvidence.Get(record, "voltage_drop_pct"));
            if (voltageDrop is null)
            {
                missing.Add("voltage_drop_pct");
            }
            else
            {
                checksRun++;
                if (voltageDrop > maxVoltageDrop)
                {
                    findings.Add(new Dictionary<string, object?>
                    {
                        ["kind"] = "excessive_circuit_voltage_drop",
                        ["severity"] = voltageDrop > 5.0 ? "critical" : "warning",
                        ["element_id"] = EnterpriseEvidence.Get(record, "element_id", 0),
                        ["name"] = EnterpriseEvidence.Get(record, "name", ""),
                        ["message"] = PyText.Format(
                            "Circuit '{}' voltage drop ({:.2f}%) exceeds {:.2f}% threshold.",
                            label, voltageDrop, maxVoltageDrop),
                    });
                }
            }
        }
        else
        {
            var label = EnterpriseEvidence.Or(
                () => EnterpriseEvidence.Get(record, "name"),
                () => EnterpriseEvidence.Get(record, "element_id"));
            var rated = EnterpriseEvidence.OptionalFloat(EnterpriseEvidence.Get(record, "rated_capacity_kva"));
            var demand = EnterpriseEvidence.OptionalFloat(EnterpriseEvidence.Get(record, "demand_load_kva"));
            // A rated capacity of zero or less is reported as missing. The lifted comparison rated
            // > 0.0 is false for null, so the capacity checks are skipped in both cases.
            if (rated is null || rated <= 0.0) missing.Add("rated_capacity_kva");
            if (demand is null) missing.Add("demand_load_kva");

            if (rated > 0.0 && demand is not null)
            {
                checksRun++;
                // Demand above rated capacity is critical. Otherwise a ratio above maxUtilization
                // is a warning: 90 of 100 kVA gives 0.9 > 0.8, reported as 90.0% against 80%. A
                // ratio exactly at the margin raises nothing.
                if (demand > rated)
                {
                    findings.Add(new Dictionary<string, object?>
                    {
                        ["kind"] = "panel_exceeds_rated_capacity",
                        ["severity"] = "critical",
                        ["element_id"] = EnterpriseEvidence.Get(record, "element_id", 0),
                        ["name"] = EnterpriseEvidence.Get(record, "name", ""),
                        ["message"] = PyText.Format(
                            "Panel '{}' demand load ({:.1f} kVA) exceeds rated capacity ({:.1f} kVA).",
                            label, demand, rated),
                    });
                }
                else if (demand / rated > maxUtilization)
                {
                    findings.Add(new Dictionary<string, object?>
                    {
                        ["kind"] = "panel_overload_or_low_spare_capacity",
                        ["severity"] = "warning",
                        ["element_id"] = EnterpriseEvidence.Get(record, "element_id", 0),
                        ["name"] = EnterpriseEvidence.Get(record, "name", ""),
                        ["message"] = PyText.Format(
                            "Panel '{}' utilization ({:.1f}%) exceeds {:.0f}% design margin.",
                            label, demand / rated * 100.0, maxUtilization * 100.0),
                    });
                }
            }

            var phases = Phases.Select(p => EnterpriseEvidence.OptionalFloat(EnterpriseEvidence.Get(record, p))).ToList();
            if (phases.Any(p => p is null))
            {
                // Adds only the names of the phases that failed to parse, in a, b, c order, which
                // matches the indexes in phases.
                missing.AddRange(Phases.Where((_, i) => phases[i] is null));
            }
            else
            {
                checksRun++;
                // Unlike Normalize, this uses the unrounded parsed values.
                double imbalance = PhaseImbalance(phases[0]!.Value, phases[1]!.Value, phases[2]!.Value);
                if (imbalance > maxImbalance)
                {
                    findings.Add(new Dictionary<string, object?>
                    {
                        ["kind"] = "three_phase_load_imbalance",
                        ["severity"] = "warning",
                        ["element_id"] = EnterpriseEvidence.Get(record, "element_id", 0),
                        ["name"] = EnterpriseEvidence.Get(record, "name", ""),
                        ["message"] = PyText.Format(
                            "Panel '{}' 3-phase load imbalance ({:.1f}%) exceeds {:.1f}%.",
                            label, imbalance, maxImbalance),
                    });
                }
            }

            long? poles = Integer(EnterpriseEvidence.Get(record, "max_poles"));
            long? used = Integer(EnterpriseEvidence.Get(record, "used_poles"));
            if (poles is null) missing.Add("max_poles");
            if (used is null) missing.Add("used_poles");
            if (poles is not null && used is not null)
            {
                checksRun++;
                // Overbooked panels clamp to 0 spare. With 42 poles and 40 used, spare is 2, which
                // is below the default 4 and gives an info finding.
                long spare = Math.Max(0, poles.Value - used.Value);
                if (spare < minSpare)
                {
                    findings.Add(new Dictionary<string, object?>
                    {
                        ["kind"] = "insufficient_spare_breaker_poles",
                        ["severity"] = "info",
                        ["element_id"] = EnterpriseEvidence.Get(record, "element_id", 0),
                        ["name"] = EnterpriseEvidence.Get(record, "name", ""),
                        ["message"] = PyText.Format(
                            "Panel '{}' has only {} spare breaker pole(s) (< {}).",
                            label, spare, minSpare),
                    });
                }
            }
        }

        // Every absent field for the record is folded into one missing-data finding. The label
        // prefers circuit_number even for panels, then name, then element_id.
        if (missing.Count > 0)
        {
            var label = EnterpriseEvidence.Or(
                () => EnterpriseEvidence.Get(record, "circuit_number"),
                () => EnterpriseEvidence.Get(record, "name"),
                () => EnterpriseEvidence.Get(record, "element_id"));
            findings.Add(EnterpriseEvidence.MissingDataFinding(
                EnterpriseEvidence.Get(record, "element_id", 0),
                EnterpriseEvidence.Get(record, "name", ""),
                missing, "electrical_panel_circuit_load_audit",
                PyText.Format("{} '{}' cannot be fully verified; missing Revit data: {}.",
                    kind == "circuit" ? "Circuit" : "Panel", label, string.Join(", ", missing))));
        }

        return new Dictionary<string, object?>
        {
            ["element_id"] = EnterpriseEvidence.Get(record, "element_id", 0),
            ["record_kind"] = kind,
            ["name"] = EnterpriseEvidence.Get(record, "name", ""),
            ["passed"] = findings.Count == 0,
            ["finding_count"] = findings.Count,
            ["violation_count"] = findings.Count(f => !EnterpriseEvidence.Equal(f["kind"], "missing_model_data")),
            ["checks_run"] = checksRun,
            ["missing_fields"] = missing,
            ["verifiable"] = checksRun > 0,
            ["findings"] = findings,
        };
    }

    /// <summary>
    /// Selects panel rows, including those with no record_kind, whose three phase loads all parse
    /// and whose imbalance is above the threshold. The target is the mean phase load rounded to 2
    /// places. For example, 10, 10 and 16 kVA give 33.33% and a target of 12.0, so the tag reads
    /// ":33.3%-&gt;target_12.0kVA".
    /// </summary>
    public static List<Dictionary<string, object?>> RebalanceCandidates(
        IEnumerable<IDictionary<string, object?>> records,
        double maxImbalance = 15.0)
    {
        var candidates = new List<Dictionary<string, object?>>();
        foreach (var row in records)
        {
            var kind = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(row, "record_kind"), () => "panel")).ToLowerInvariant();
            if (kind != "panel") continue;
            if (Phases.Any(p => EnterpriseEvidence.OptionalFloat(EnterpriseEvidence.Get(row, p)) is null)) continue;
            var vals = Phases.Select(p => EnterpriseEvidence.N(row[p])).ToArray();
            double imbalance = PhaseImbalance(vals[0], vals[1], vals[2]);
            if (imbalance <= maxImbalance) continue;
            double target = PyText.Round(vals.Sum() / 3.0, 2);
            candidates.Add(new Dictionary<string, object?>
            {
                ["element_id"] = EnterpriseEvidence.Get(row, "element_id", 0),
                ["name"] = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(row, "name"), () => "")),
                ["current_imbalance_pct"] = imbalance,
                ["target_phase_kva"] = target,
                ["comment_tag"] = PyText.Format("VELTAVEX_PHASE_REBALANCE:{:.1f}%->target_{:.1f}kVA", imbalance, target),
            });
        }
        return candidates;
    }

    public static Dictionary<string, object?> Audit(
        IEnumerable<IDictionary<string, object?>> input,
        string? collectionError = null,
        bool includeRunnerFields = true)
    {
        // The input is materialized once because records is enumerated several times below: for
        // evaluation, circuit counting and rebalancing.
        var records = input.ToList();
        var evaluations = records.Select(record => Evaluate(record)).ToList();
        var findings = evaluations
            .SelectMany(e => EnterpriseEvidence.Rows(e["findings"]))
            .ToList();

        int criticalCount = findings.Count(f => EnterpriseEvidence.Equal(f["severity"], "critical"));
        int warningCount = findings.Count(f => EnterpriseEvidence.Equal(f["severity"], "warning"));
        int infoCount = findings.Count(f => EnterpriseEvidence.Equal(f["severity"], "info"));
        int passedCount = evaluations.Count(e => EnterpriseEvidence.B(e["passed"]));
        int unverifiableCount = evaluations.Count(e => !EnterpriseEvidence.B(e["verifiable"]));
        int missingRecordCount = evaluations.Count(e => EnterpriseEvidence.B(e["missing_fields"]));
        // Starts at 100 and subtracts 16 per critical, 7 per warning and 2 per info, with
        // missing-data findings counted under their own severity, then floors at 0. One critical,
        // two warnings and three infos give 100 - 16 - 14 - 6 = 64. Empty input scores 100.
        double readiness = records.Count == 0
            ? 100.0
            : Math.Max(0.0, PyText.Round(100.0 - criticalCount * 16.0 - warningCount * 7.0 - infoCount * 2.0, 1));
        // The score alone can raise the status. Seven infos give 86, which is "warning" even with
        // no warning findings; 64 gives "critical".
        string status = criticalCount > 0 || readiness < 65 ? "critical" :
            warningCount > 0 || readiness < 88 ? "warning" : "healthy";
        // Precedence: a collection error comes first, then empty input, then every record
        // unverifiable, then any unverifiable or missing-field record (PARTIAL), otherwise
        // VERIFIED.
        string dataStatus = !string.IsNullOrEmpty(collectionError) ? "UNVERIFIABLE"
            : records.Count == 0 ? "NOT_APPLICABLE"
            : (unverifiableCount >= records.Count ? "UNVERIFIABLE"
            : unverifiableCount > 0 || missingRecordCount > 0 ? "PARTIAL" : "VERIFIED");
        // UNVERIFIABLE replaces the status and zeroes the score. NOT_APPLICABLE replaces only the
        // status, so its score stays 100.
        if (dataStatus == "UNVERIFIABLE") { status = dataStatus; readiness = 0.0; }
        else if (dataStatus == "NOT_APPLICABLE") { status = dataStatus; }

        // Uses the same lowercase-and-default rule as Evaluate; every record not counted here is
        // counted as a panel.
        int circuitCount = records.Count(r => EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(r, "record_kind"), () => "panel")).ToLowerInvariant() == "circuit");

        var report = new Dictionary<string, object?>
        {
            ["status"] = status,
            ["readiness_score"] = readiness,
            ["total_records"] = records.Count,
            ["panel_count"] = records.Count - circuitCount,
            ["circuit_count"] = circuitCount,
            ["passed_count"] = passedCount,
            ["flagged_count"] = records.Count - passedCount,
            ["finding_count"] = findings.Count,
            ["critical_count"] = criticalCount,
            ["warning_count"] = warningCount,
            ["info_count"] = infoCount,
            ["missing_data_count"] = findings.Count(f => EnterpriseEvidence.Equal(f["kind"], "missing_model_data")),
            ["counts_by_kind"] = findings.GroupBy(f => EnterpriseEvidence.S(f["kind"])).ToDictionary(g => g.Key, g => g.Count()),
            ["findings"] = findings,
            ["evaluations"] = evaluations,
            ["data_status"] = dataStatus,
            ["in_scope_count"] = records.Count,
            ["unverifiable_count"] = unverifiableCount,
            ["missing_data_record_count"] = Math.Max(missingRecordCount, unverifiableCount),
            ["verified_count"] = Math.Max(0, records.Count - unverifiableCount),
        };
        if (!string.IsNullOrEmpty(collectionError))
            report["collection_error"] = collectionError.Trim();
        if (includeRunnerFields)
        {
            // Rebalance candidates always use the default 15% threshold. Markdown runs last so it
            // can read the finished counts; the markdown key itself is added only afterwards.
            report["rebalance_candidates"] = RebalanceCandidates(records);
            report["markdown"] = Markdown(report);
        }
        return report;
    }

    /// <summary>
    /// Every value is read through Get with a fallback, so a partial report dictionary still
    /// renders. Only the first 25 findings are listed, in evaluation order, with no note when more
    /// exist.
    /// </summary>
    public static string Markdown(IDictionary<string, object?> report)
    {
        var lines = new List<string>
        {
            "# Electrical Panel & Circuit Load Audit",
            "",
            $"- **Status**: `{EnterpriseEvidence.S(EnterpriseEvidence.Get(report, "status", "unknown"))}`",
            $"- **Model Data Status**: `{EnterpriseEvidence.S(EnterpriseEvidence.Get(report, "data_status", "unknown"))}` (`{EnterpriseEvidence.S(EnterpriseEvidence.Get(report, "missing_data_record_count", 0))}` record(s) with missing model data)",
            $"- **Readiness Score**: `{EnterpriseEvidence.S(EnterpriseEvidence.Get(report, "readiness_score", 0.0))}/100`",
            $"- **Panels Audited**: `{EnterpriseEvidence.S(EnterpriseEvidence.Get(report, "panel_count", 0))}`",
            $"- **Circuits Audited**: `{EnterpriseEvidence.S(EnterpriseEvidence.Get(report, "circuit_count", 0))}`",
            PyText.Format("- **Findings**: `{}` (`{}` critical, `{}` warning, `{}` info)", EnterpriseEvidence.Get(report, "finding_count", 0), EnterpriseEvidence.Get(report, "critical_count", 0), EnterpriseEvidence.Get(report, "warning_count", 0), EnterpriseEvidence.Get(report, "info_count", 0)),
            "",
            "## Findings Summary",
        };
        var findings = EnterpriseEvidence.Rows(EnterpriseEvidence.Get(report, "findings"));
        if (findings.Count == 0)
        {
            lines.Add("- All electrical panels and branch circuits meet load and balance criteria.");
        }
        else
        {
            foreach (var finding in findings.Take(25))
            {
                lines.Add(PyText.Format("- **[{}]** `{}` (ID `{}`): {}",
                    EnterpriseEvidence.S(EnterpriseEvidence.Get(finding, "severity", "info")).ToUpperInvariant(),
                    EnterpriseEvidence.Get(finding, "kind", "issue"),
                    EnterpriseEvidence.Get(finding, "element_id", 0),
                    EnterpriseEvidence.Get(finding, "message", "")));
            }
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The order matters: callers index this array positionally as phases a, b and c.
    /// </summary>
    private static readonly string[] Phases = { "phase_a_kva", "phase_b_kva", "phase_c_kva" };
}
