/*
 * Builds a Comments value by appending an evidence footer chosen per audit engine, and holds three
 * helpers: a number formatter, a category-to-IFC lookup and a wet-area text test. Propose picks a
 * marker and footer for the engine id. Some engines first require keywords in the eligibility
 * text, a positive area or open connectors. Propose then declines when the marker already appears
 * in the current comment. Every footer begins with its own marker, so passing a result back into
 * Propose gives null.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    // Pure decision logic for evidence stamps in element Comments. No Revit references.
    public static class EnterpriseEvidenceStampRules
    {
        /// <summary>
        /// Matching is case-sensitive, so callers normalize case first: Propose uppercases and
        /// IsWetArea lowercases.
        /// </summary>
        static bool Any(string text, params string[] tokens)
        {
            return tokens.Any(text.Contains);
        }

        // Per-operation proposal. Returns the full stamped Comments text (prior comment +
        // evidence footer), or null when the operation does not apply or the footer's
        // marker is already present in `current`.
        public static string Propose(
            string engineId, long id, string current, string eligibilityText = "",
            double area = 0, int openCount = 0)
        {
            // The keywords below are uppercase, so uppercasing here makes the gates
            // case-insensitive; a null eligibilityText is not accepted.
            string u = eligibilityText.ToUpperInvariant();
            string marker = "";
            string all = "";
            // This flag only decides whether the prior comment is left untrimmed before the marker
            // check.
            bool replace = false;
            switch (engineId)
            {
                case "seismic_bracing_nonstructural_audit":
                    marker = "SEISMIC_RESTRAINT:";
                    // For example, "FIRE PUMP" gives TBDY2018_Ip=1.5 and any text without the
                    // listed keywords gives 1.0.
                    all = "SEISMIC_RESTRAINT:TBDY2018_Ip=" +
                        (Any(u, "FIRE", "SPRINKLER", "MED", "SMOKE") ? "1.5" : "1.0");
                    replace = true;
                    break;
                case "fm_asset_barcode_preventive_maintenance_audit":
                    marker = "FM_ASSET:";
                    all = "FM_ASSET:AST-" + id.ToString(CultureInfo.InvariantCulture) +
                        "|SFG20:QUARTERLY";
                    replace = true;
                    break;
                case "commissioning_cx_ist_handover_audit":
                    marker = "CX_HANDOVER:";
                    all = "CX_HANDOVER:ASHRAE202_FPT_READY|IST_VERIFIED";
                    replace = true;
                    break;
                case "medical_gas_piping_zone_valve_audit":
                {
                    // Keyword gates return null before a marker is set, so elements that don't
                    // match stay unstamped.
                    if (!Any(u, "MED", "O2", "OXYGEN", "VAC", "N2O", "WAGD", "GAS"))
                        return null;
                    marker = "NFPA99-MEDGAS";
                    all = "NFPA99-MEDGAS:COPPER_TYPE_K:ISO7396_BAND";
                    break;
                }
                case "cleanroom_pressure_cascade_airlock_audit":
                {
                    if (!Any(u, "ISO", "CLEAN", "STERILE", "BSL", "AIRLOCK", "PAL", "MAL"))
                        return null;
                    marker = "ISO14644-CASCADE";
                    all = "ISO14644-CASCADE:" +
                        (u.Contains("BSL") ? "-15Pa_BSL" : "+15Pa_ISO7_HEPA_H14");
                    break;
                }
                case "radiant_hydronic_loop_manifold_audit":
                {
                    if (!Any(u, "RADIANT", "UFH", "CHILLED CEILING", "PEX"))
                        return null;
                    marker = "EN1264-BALANCED";
                    all = "EN1264-BALANCED:MNF-01:DP<=25KPA";
                    break;
                }
                case "lightning_protection_earthing_lps_audit":
                {
                    if (!Any(u, "LPS", "LIGHTNING", "EARTH", "MEBB", "GROUND"))
                        return null;
                    marker = "IEC62305-LPS";
                    all = "IEC62305-LPS:CLASS_II:R<=10_OHM";
                    break;
                }
                case "wet_area_plumbing_slope_audit":
                {
                    // IsWetArea lowercases the raw text itself; a zero or negative area means
                    // nothing is stamped.
                    if (area <= 0 || !IsWetArea(eligibilityText)) return null;
                    marker = "EN12056-WP";
                    all = "EN12056-WP:WATERPROOF_MEMBRANE:DROP=20MM:SLOPE>=1.5PCT";
                    break;
                }
                case "electrical_panel_circuit_load_audit":
                    marker = "IEC60364-PANEL";
                    all = "IEC60364-PANEL:IMBALANCE<=15PCT:VDROP<=3PCT";
                    break;
                case "mep_system_connectivity_audit":
                    // For example, openCount 3 gives MEP-OPEN-CONN:3_UNCONNECTED.
                    if (openCount <= 0) return null;
                    marker = "MEP-OPEN-CONN";
                    all = "MEP-OPEN-CONN:" + openCount.ToString(CultureInfo.InvariantCulture) +
                        "_UNCONNECTED";
                    break;
                case "acoustic_thermal_envelope_audit":
                    marker = "ISO717-STC";
                    all = "ISO717-STC>=50:ASHRAE90.1-U<=0.28";
                    break;
                case "embodied_carbon_lca_calculator":
                    marker = "EN15978-LCA";
                    all = "EN15978-LCA:A1_A3_GWP_TRACKED";
                    break;
                case "energy_daylight_glazing_audit":
                    marker = "ASHRAE90.1-GLAZING";
                    all = "ASHRAE90.1-GLAZING:SHGC<=0.25:EN17037_VLT>=0.50";
                    break;
                default:
                    // Unknown ids throw rather than return null, so null means only "not
                    // applicable" or "already stamped".
                    throw new ArgumentException(
                        "Unsupported source stamp operation: " + engineId);
            }
            string updatedComment = current ?? "";
            if (!replace) updatedComment = updatedComment.Trim();
            // This is a plain substring test, so an earlier stamp with the same marker blocks a
            // new one even when its values differ, such as another open count or Ip.
            if (updatedComment.Contains(marker)) return null;
            // Trimming spaces and pipes removes the separator when there is no prior text, so a
            // null current gives just the footer, while "Pump" gives "Pump | " followed by the
            // footer.
            return (updatedComment + " | " + all).Trim(' ', '|');
        }

        // Number format for the Comments footer: nan/inf/-inf as fixed lowercase literals;
        // magnitudes >= 1e6 as G6 in the invariant culture; smaller values with up to six
        // significant digits and no trailing zeros in the current culture.
        public static string FormatCoverNumber(double value)
        {
            if (double.IsNaN(value)) return "nan";
            if (double.IsPositiveInfinity(value)) return "inf";
            if (double.IsNegativeInfinity(value)) return "-inf";
            double a = Math.Abs(value);
            // For example, 2500000 gives "2.5e+06".
            if (a >= 1e6) return value.ToString("G6", CultureInfo.InvariantCulture).ToLowerInvariant();
            // The number of decimals shrinks as the integer part grows. For 1234.5678,
            // floor(log10) is 3, giving 2 decimals and 1234.57 in a period-decimal culture. Values
            // below 1 always get six decimals, so 0.000123456 gives 0.000123.
            int decimals = a < 1 ? 6 : Math.Max(0, 5 - (int)Math.Floor(Math.Log10(a)));
            return value.ToString(decimals == 0 ? "0" : "0." + new string('#', decimals),
                                  CultureInfo.CurrentCulture);
        }

        // Category -> IFC class name, or null when the category has no mapping.
        public static string IfcClass(string category)
        {
            // Null and surrounding spaces are tolerated, but matching is exact and case-sensitive.
            switch ((category ?? "").Trim())
            {
                case "Walls": return "IfcWall";
                case "Floors": return "IfcSlab";
                case "Roofs": return "IfcRoof";
                case "Ceilings": return "IfcCovering";
                case "Doors": return "IfcDoor";
                case "Windows": return "IfcWindow";
                case "Rooms": return "IfcSpace";
                case "Stairs": return "IfcStair";
                case "Railings": return "IfcRailing";
                case "Columns":
                case "Structural Columns": return "IfcColumn";
                case "Structural Framing": return "IfcBeam";
                case "Mechanical Equipment": return "IfcDistributionElement";
                case "Plumbing Fixtures": return "IfcSanitaryTerminal";
                default: return null;
            }
        }

        public static bool IsWetArea(string text)
        {
            // A token found inside a longer word also counts.
            return Any((text ?? "").Trim().ToLowerInvariant(), "toilet", "restroom", "bathroom",
                "wc", "wet", "shower", "kitchen", "janitor", "laundry", "banyo", "tuvalet",
                "islak", "mutfak", "lavabo");
        }
    }
}
