/*
 * Audits building assemblies for thermal and acoustic gaps and returns a summary dictionary with a
 * status, a score, counts and a list of findings. Each input row is read through the
 * EnterpriseEvidence helpers for its id, category, type name, exterior flag, R and U values and
 * STC rating. Exterior rows are checked for thermal properties, and acoustic-sensitive rows are
 * checked for an STC rating. The local Add helper collects findings and bumps no counters itself,
 * so each branch increments its own counter beside the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static class EnterpriseAcousticThermalRules
{
    public static Dictionary<string, object?> Audit(IEnumerable<IDictionary<string, object?>> input,
        double minimumR = 2.0, int minimumStc = 40)
    {
        var rows = input.ToList();
        // A zero argument falls back to the default, so callers can't switch either threshold off
        // by passing 0.
        minimumR = minimumR == 0 ? 2.0 : minimumR;
        minimumStc = minimumStc == 0 ? 40 : minimumStc;
        var findings = new List<Dictionary<string, object?>>();
        int exterior = 0, missingThermal = 0, lowThermal = 0, missingAcoustic = 0, lowAcoustic = 0;

        // Builds one warning finding; the optional extra pair is inserted before "message", so it
        // sits between the fixed keys and the message.
        void Add(string rule, long id, string category, string message, (string, object?)? extra)
        {
            var f = new Dictionary<string, object?>
            {
                ["rule_id"] = rule,
                ["severity"] = "warning",
                ["element_id"] = id,
                ["element_ids"] = new long[] { id },
                ["category"] = category,
            };
            if (extra != null) f[extra.Value.Item1] = extra.Value.Item2;
            f["message"] = message;
            findings.Add(f);
        }

        foreach (var row in rows)
        {
            long id = Convert.ToInt64(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(row, "element_id"), () => 0),
                CultureInfo.InvariantCulture);
            string category = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(row, "category"),
                () => "Walls")).Trim();
            string typeName = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(row, "type_name"),
                () => "Assembly")).Trim();
            // Drops one trailing "s" for message text only, so "Walls" becomes "Wall"; any name
            // ending in "s" is cut the same way.
            string categorySingular = category.EndsWith("s", StringComparison.Ordinal)
                ? category.Substring(0, category.Length - 1)
                : category;
            object? stcRaw = EnterpriseEvidence.Get(row, "stc_rating");
            int stc = 0;
            if (stcRaw != null)
            {
                // A string rating uses its first run of digits, so "STC 45" gives 45; a string
                // with no digits leaves stc at 0, which counts as a missing rating.
                if (stcRaw is string ss)
                {
                    var m = Regex.Match(ss, "(\\d+)");
                    if (m.Success) stc = int.Parse(m.Groups[1].Value);
                }
                else stc = checked((int)EnterpriseEvidence.N(stcRaw));
            }
            // A row is acoustic-sensitive if flagged, or if the upper-cased type name contains any
            // token, in English or Turkish, with and without Turkish letters.
            bool requiresAcoustic = EnterpriseEvidence.B(EnterpriseEvidence.Get(row, "requires_acoustic_rating"))
                || new[] { "ACOUSTIC", "AKUSTİK", "AKUSTIK", "PARTY", "KOMŞU", "KOMSU", "CORRIDOR",
                    "KORİDOR", "KORIDOR", "SHAFT", "ŞAFT", "SAFT", "MEETING", "TOPLANTI" }
                    .Any(token => typeName.ToUpperInvariant().Contains(token));

            if (EnterpriseEvidence.B(EnterpriseEvidence.Get(row, "is_exterior")))
            {
                exterior++;
                double r = EnterpriseEvidence.N(EnterpriseEvidence.Get(row, "r_value") ?? 0);
                double u = EnterpriseEvidence.N(EnterpriseEvidence.Get(row, "u_value") ?? 0);
                // A missing rating is raised for any exterior category; the low-insulation check
                // below is skipped for that row.
                if (r <= 0 && u <= 0)
                {
                    missingThermal++;
                    Add("THERMAL_EXTERIOR_MISSING_PROPERTIES", id, category,
                        PyText.Format("Exterior {0} #{1} ('{2}') is missing both Thermal Resistance (R) and Heat Transfer Coefficient (U).", new object[] { categorySingular, id, typeName }),
                        ("type_name", typeName));
                }
                else if (category == "Walls" || category == "Roofs")
                {
                    // Only a positive R is compared, so a row with only a U value gets no low-R
                    // finding; with the default, R=1.5 is flagged and R=2.0 is not.
                    if (r > 0 && r < minimumR)
                    {
                        lowThermal++;
                        Add("THERMAL_EXTERIOR_LOW_INSULATION", id, category,
                            PyText.Format("Exterior {0} #{1} ('{2}') thermal resistance R={3:.2f} is below minimum R={4:.2f}.", new object[] { categorySingular, id, typeName, r, minimumR }),
                            ("r_value", PyText.Round(r, 3)));
                    }
                }
            }

            if (requiresAcoustic)
            {
                // A zero or negative rating is reported as missing rather than low; with
                // minimumStc 40, a rating of 35 raises ACOUSTIC_LOW_STC_RATING.
                if (stc <= 0)
                {
                    missingAcoustic++;
                    Add("ACOUSTIC_MISSING_STC_RATING", id, category,
                        PyText.Format("Acoustic-sensitive {0} #{1} ('{2}') has no STC/Rw acoustic rating assigned.", new object[] { categorySingular, id, typeName }),
                        ("type_name", typeName));
                }
                else if (stc < minimumStc)
                {
                    lowAcoustic++;
                    Add("ACOUSTIC_LOW_STC_RATING", id, category,
                        PyText.Format("{0} #{1} ('{2}') acoustic rating ({3} dB) is below minimum ({4} dB).", new object[] { categorySingular, id, typeName, stc, minimumStc }),
                        ("stc_rating", stc));
                }
            }
        }

        // Ordinal sort by rule id, then element id, gives the same order whatever the input order.
        var sorted = findings.OrderBy(f => EnterpriseEvidence.S(f["rule_id"]), StringComparer.Ordinal)
            .ThenBy(f => (long)f["element_id"]!).ToList();
        return new Dictionary<string, object?>
        {
            ["status"] = sorted.Count == 0 ? "healthy" : "Needs Attention",
            ["score"] = rows.Count == 0 ? 100.0
                : Math.Max(0d, PyText.Round(100d
                    - missingThermal * 6d - lowThermal * 5d - missingAcoustic * 6d - lowAcoustic * 5d, 1)),
            ["metrics"] = new Dictionary<string, object?>
            {
                ["audited_assembly_count"] = rows.Count,
                ["exterior_assembly_count"] = exterior,
                ["missing_thermal_count"] = missingThermal,
                ["low_thermal_count"] = lowThermal,
                ["missing_acoustic_count"] = missingAcoustic,
                ["low_acoustic_count"] = lowAcoustic,
                ["finding_count"] = sorted.Count,
            },
            ["findings"] = sorted,
        };
    }
}
