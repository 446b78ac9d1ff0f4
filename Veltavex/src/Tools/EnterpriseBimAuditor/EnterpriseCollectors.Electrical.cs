/*
 * Builds audit records for Revit warnings and for electrical panels and circuits. Warnings are
 * reduced to sorted element-id lists and passed to EnterpriseDraftingRules.WarningRoots. Panels
 * and circuits read electrical API properties through reflection first and named or built-in
 * parameters second. Each panel and circuit record goes through
 * EnterpriseElectricalRules.Normalize, and the resulting rows are handed to
 * EnterpriseElectricalRules.Audit. Values that cannot be read stay null rather than becoming zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;
namespace Veltavex.Tools.EnterpriseBimAuditor;

public static partial class EnterpriseCollectors {
	/// <summary>
	/// Each warning's failing and additional elements are merged into one list. An exception while
	/// reading a warning is not caught here, so it ends the whole collection.
	/// </summary>
	public static Dictionary<string, object> AuditWarningRootcause(Document doc) {
		var warnings = new List<Dictionary<string, object>>();
		int i = 0;
		foreach (FailureMessage warning in doc.GetWarnings()) {
			try {
				// Ids.Val falls back to -1, and the positive filter drops those ids. For example,
				// failing [5,3] plus additional [3,-1] becomes [3,5].
				List<long> ids = warning.GetFailingElements().Concat(warning.GetAdditionalElements()).Select(id => Ids.Val(id, -1)).Where(id => id > 0).Distinct().OrderBy(id => id).ToList();
				// An empty description is replaced by "Revit Warning" so every entry has text.
				warnings.Add(new Dictionary<string, object> {["warning_index"] = i++, ["description"] = string.IsNullOrEmpty(warning.GetDescriptionText()) ? "Revit Warning" : warning.GetDescriptionText(), ["element_ids"] = ids});
			} finally {
				// The warning is disposed in finally, so it is released even when reading its
				// elements throws.
				warning.Dispose();
			}
		}
		return EnterpriseDraftingRules.WarningRoots(warnings, 2);
	}
	// Revit electrical wrappers are read dynamically so API additions do not
	// upset the stable regular-Revit collector set. Missing optional members
	// stay null instead of manufacturing a false audit result.
	private static object ElectricalAttribute(object source, string name)
		=> source == null ? null : EnterpriseModelReader.Attempt(() => source.GetType().GetProperty(name)?.GetValue(source, null));
	/// <summary>
	/// Only boxed byte, short, int, long, float or double values count as numbers; strings,
	/// decimals, enums and other types give null. NaN and infinity are also treated as unreadable.
	/// When a unit is given, the raw value is taken as a Revit internal value and converted.
	/// </summary>
	private static double? ElectricalNumber(object source, string name, ForgeTypeId unit = null) {
		object raw = ElectricalAttribute(source, name);
		if (raw is not byte and not short and not int and not long and not float and not double) return null;
		double value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
		if (double.IsNaN(value) || double.IsInfinity(value)) return null;
		return unit == null ? value : EnterpriseModelReader.Attempt<double?>(() => UnitUtils.ConvertFromInternalUnits(value, unit));
	}
	/// <summary>
	/// Convert.ToString of a null attribute yields an empty string, so a missing member reads as
	/// "".
	/// </summary>
	private static string ElectricalText(object source, string name)
		=> Convert.ToString(ElectricalAttribute(source, name), CultureInfo.InvariantCulture)?.Trim() ?? "";
	/// <summary>
	/// A string parameter is parsed only when no unit is requested, because text carries no
	/// internal unit to convert. Storage types other than Double, Integer and String become NaN,
	/// which is returned as null.
	/// </summary>
	private static double? ElectricalParameter(Element element, string[] names, string[] builtIns = null, ForgeTypeId unit = null) {
		Parameter parameter = EnterpriseModelReader.FindParameter(element, names, builtIns);
		if (parameter == null) return null;
		return EnterpriseModelReader.Attempt<double?>(() => {
			if (parameter.StorageType == StorageType.String) return unit == null ? EnterpriseEvidence.OptionalFloat(parameter.AsString()) : null;
			double value = parameter.StorageType == StorageType.Double ? parameter.AsDouble() : parameter.StorageType == StorageType.Integer ? parameter.AsInteger() : double.NaN;
			if (double.IsNaN(value) || double.IsInfinity(value)) return null;
			return unit == null ? value : UnitUtils.ConvertFromInternalUnits(value, unit);
		});
	}
	/// <summary>
	/// AsString is tried first. AsValueString then supplies the formatted text for numeric or id
	/// parameters.
	/// </summary>
	private static string ElectricalParameterText(Element element, string[] names, string[] builtIns = null) {
		Parameter parameter = EnterpriseModelReader.FindParameter(element, names, builtIns);
		if (parameter == null) return "";
		string raw = EnterpriseModelReader.Attempt(() => parameter.AsString());
		if (!string.IsNullOrWhiteSpace(raw)) return raw.Trim();
		return EnterpriseModelReader.Attempt(() => parameter.AsValueString())?.Trim() ?? "";
	}
	/// <summary>
	/// The two method names are tried in order, and the first that exists and invokes without
	/// throwing wins. A result that is not enumerable gives an empty list. Null means the circuits
	/// are unknown (no MEPModel, or neither method usable), which callers treat differently from an
	/// empty list.
	/// </summary>
	private static List<object> AssignedCircuits(Element panel) {
		object model = ElectricalAttribute(panel, "MEPModel");
		if (model == null) return null;
		foreach (string method in new[] {"GetAssignedElectricalSystems", "GetElectricalSystems"}) {
			MethodInfo info = model.GetType().GetMethod(method, Type.EmptyTypes);
			if (info == null) continue;
			try {
				return (info.Invoke(model, null) as System.Collections.IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
			} catch {
				continue;
			}
		}
		return null;
	}
	/// <summary>
	/// A nonzero kVA parameter is returned directly. Otherwise the rating is derived as
	/// sqrt(phases) × volts × mains amps / 1000. For example, three-phase 208 V at 225 A gives
	/// 1.732 × 208 × 225 / 1000 ≈ 81.06 kVA, and single-phase 240 V at 100 A gives 24.0 kVA.
	/// </summary>
	private static double? RatedPanelKva(Document doc, Element panel) {
		double? intrinsic = ElectricalParameter(panel, new[] {"Rated Capacity (kVA)", "Rated kVA", "Panel Rating kVA"});
		if (intrinsic.HasValue && intrinsic.Value != 0) return intrinsic;
		double? current = ElectricalParameter(panel, new[] {"Mains", "MCB Rating"}, new[] {"RBS_ELEC_MAINS", "RBS_ELEC_PANEL_MCB_RATING_PARAM"}, UnitTypeId.Amperes);
		Parameter system = EnterpriseModelReader.FindParameter(panel, null, new[] {"RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM"});
		// When there is no distribution system, the null source makes the voltage lookups return
		// null and the phase text return "", so the method returns null.
		Element distribution = system == null ? null : EnterpriseModelReader.Attempt(() => doc.GetElement(system.AsElementId()));
		double? voltage = null;
		// Line-to-line voltage is preferred; line-to-ground is used only when the former is
		// missing or zero.
		foreach (string name in new[] {"VoltageLineToLine", "VoltageLineToGround"}) {
			double? value = ElectricalNumber(ElectricalAttribute(distribution, name), "ActualValue", UnitTypeId.Volts);
			if (value.HasValue && value.Value != 0) { voltage = value; break; }
		}
		string phase = ElectricalText(distribution, "ElectricalPhase").ToLowerInvariant();
		// Phase text is matched case-insensitively by substring. Any other value leaves the phase
		// count null and the rating unknown.
		int? phaseCount = phase.Contains("three") ? 3 : phase.Contains("single") ? 1 : null;
		if (!current.HasValue || current.Value == 0 || !voltage.HasValue || voltage.Value == 0 || !phaseCount.HasValue) return null;
		return Math.Sqrt(phaseCount.Value) * voltage.Value * current.Value / 1000.0;
	}
	/// <summary>
	/// The level element's name is used first; level parameters are read only when LevelId resolves
	/// to nothing or to an unnamed level.
	/// </summary>
	private static string ElectricalLevel(Document doc, Element element) {
		Element level = Resolve(doc, Ids.Val(element.LevelId, -1));
		if (level != null && !string.IsNullOrEmpty(level.Name)) return level.Name;
		return ElectricalParameterText(element, new[] {"Level"}, new[] {"SCHEDULE_LEVEL_PARAM", "FAMILY_LEVEL_PARAM", "RBS_START_LEVEL_PARAM"});
	}
	private static Dictionary<string, object> ElectricalPanelRecord(Document doc, Element panel) {
		string name = ElectricalParameterText(panel, new[] {"Panel Name", "Mark"}, new[] {"RBS_ELEC_PANEL_NAME"});
		// Without a panel name parameter, the element name is used, then the literal "Panel".
		if (name.Length == 0) name = string.IsNullOrEmpty(panel.Name) ? "Panel" : panel.Name;
		// Demand is read in volt-amperes and divided by 1000 below; a null demand stays null
		// through the lifted division.
		double? demand = ElectricalParameter(panel, new[] {"Total Demand Load", "Total Estimated Demand", "Total Demand Apparent Power", "Total Connected Load", "Total Connected Apparent Power"}, new[] {"RBS_ELEC_PANEL_TOTALESTLOAD_PARAM", "RBS_ELEC_PANEL_TOTALLOAD_PARAM"}, UnitTypeId.VoltAmperes);
		List<object> circuits = AssignedCircuits(panel);
		var phaseKva = new List<double?>();
		foreach (string phase in new[] {"A", "B", "C"}) {
			// Each phase is converted from VA to kVA, and a missing phase stays null.
			phaseKva.Add(ElectricalParameter(panel, new[] {"Total Connected Load Phase " + phase, "Connected Load Phase " + phase}, new[] {"RBS_ELEC_APPARENT_LOAD_PHASE" + phase}, UnitTypeId.VoltAmperes) / 1000.0);
		}
		// When a per-phase panel value is missing, sum the apparent load per phase
		// over the assigned circuits instead; a single unreadable value keeps the panel values.
		if (phaseKva.Any(value => !value.HasValue) && circuits?.Count > 0) {
			// Index 0..2 holds phases A, B, C. If any circuit lacks any phase value, all three
			// panel values are kept as they were. If every value is present, all three are
			// replaced, including phases the panel already reported. For example, circuits (1200,
			// 0, 800) VA and (0, 1500, 0) VA give 1.2, 1.5, 0.8 kVA.
			double[] totals = new double[3];
			bool complete = true;
			foreach (object circuit in circuits) {
				for (int index = 0; index < 3; index++) {
					double? value = ElectricalNumber(circuit, "ApparentLoadPhase" + "ABC"[index], UnitTypeId.VoltAmperes);
					if (!value.HasValue) { complete = false; break; }
					totals[index] += value.Value;
				}
				if (!complete) break;
			}
			if (complete) phaseKva = totals.Select(value => (double?) value / 1000.0).ToList();
		}
		// Used poles are reported only when every circuit gives PolesNumber. An empty circuit list
		// yields 0, an unknown list yields null, and the long cast truncates fractional sums.
		long? polesUsed = null;
		if (circuits != null) {
			List<double?> poles = circuits.Select(circuit => ElectricalNumber(circuit, "PolesNumber")).ToList();
			if (poles.All(value => value.HasValue)) polesUsed = (long) poles.Sum(value => value.Value);
		}
		return EnterpriseElectricalRules.Normalize(new Dictionary<string, object> {
			["element_id"] = Ids.Val(panel.Id, 0), ["record_kind"] = "panel", ["name"] = name, ["level_name"] = ElectricalLevel(doc, panel),
			["panel_name"] = name, ["rated_capacity_kva"] = RatedPanelKva(doc, panel), ["demand_load_kva"] = demand / 1000.0,
			["phase_a_kva"] = phaseKva[0], ["phase_b_kva"] = phaseKva[1], ["phase_c_kva"] = phaseKva[2],
			["max_poles"] = ElectricalParameter(panel, new[] {"Max #1 Pole Breakers", "Max Number of Single Pole Breakers"}, new[] {"RBS_ELEC_MAX_POLE_BREAKERS"}),
			["used_poles"] = polesUsed
		});
	}
	private static Dictionary<string, object> ElectricalCircuitRecord(Element circuit) {
		string number = Or(ElectricalText(circuit, "CircuitNumber"), () => ElectricalParameterText(circuit, new[] {"Circuit Number"}, new[] {"RBS_ELEC_CIRCUIT_NUMBER"}));
		string panel = Or(ElectricalText(circuit, "PanelName"), () => ElectricalParameterText(circuit, new[] {"Panel"}, new[] {"RBS_ELEC_CIRCUIT_PANEL_PARAM"}));
		double? voltage = ElectricalNumber(circuit, "Voltage", UnitTypeId.Volts) ?? ElectricalParameter(circuit, new[] {"Voltage"}, new[] {"RBS_ELEC_VOLTAGE"}, UnitTypeId.Volts);
		// Unlike the other values, voltage drop prefers the parameter over the reflected property.
		double? drop = ElectricalParameter(circuit, new[] {"Voltage Drop"}, new[] {"RBS_ELEC_VOLTAGE_DROP_PARAM"}, UnitTypeId.Volts) ?? ElectricalNumber(circuit, "VoltageDrop", UnitTypeId.Volts);
		double? lengthFeet = ElectricalNumber(circuit, "Length") ?? ElectricalParameter(circuit, new[] {"Length"}, new[] {"RBS_ELEC_CIRCUIT_LENGTH_PARAM"});
		double? load = ElectricalNumber(circuit, "ApparentLoad", UnitTypeId.VoltAmperes) ?? ElectricalParameter(circuit, new[] {"Apparent Load"}, new[] {"RBS_ELEC_APPARENT_LOAD"}, UnitTypeId.VoltAmperes);
		// Drop percent is drop / voltage × 100, so 3.6 V on a 120 V circuit gives 3.0; a zero or
		// missing voltage leaves it null. Length is in feet and × 0.3048 gives metres, so 100 ft
		// becomes 30.48 m.
		return EnterpriseElectricalRules.Normalize(new Dictionary<string, object> {
			["element_id"] = Ids.Val(circuit.Id, 0), ["record_kind"] = "circuit",
			["name"] = Or(ElectricalText(circuit, "LoadName"), () => Or(ElectricalParameterText(circuit, new[] {"Load Name"}, new[] {"RBS_ELEC_CIRCUIT_NAME"}), () => number)),
			["panel_name"] = panel, ["circuit_number"] = number,
			["voltage_drop_pct"] = drop.HasValue && voltage.HasValue && voltage.Value != 0 ? drop.Value / voltage.Value * 100.0 : null,
			["wire_length_m"] = lengthFeet * 0.3048, ["apparent_load_va"] = load, ["voltage_v"] = voltage,
			["true_load_w"] = ElectricalNumber(circuit, "TrueLoad", UnitTypeId.Watts), ["phase_label"] = ElectricalText(circuit, "PhaseLabel"),
			["poles"] = ElectricalNumber(circuit, "PolesNumber")
		});
	}
	/// <summary>
	/// If collecting the panel or circuit elements fails, Audit receives the empty row list and the
	/// failure message. A single element that fails still adds a minimal row, so it keeps appearing
	/// in the audit. Panel rows precede circuit rows.
	/// </summary>
	public static Dictionary<string, object> AuditElectricalPanels(Document doc) {
		var rows = new List<Dictionary<string, object>>();
		List<Element> panels; List<Element> circuits;
		try { panels = EnterpriseModelReader.Elements(doc, new[] {"OST_ElectricalEquipment"}, null); circuits = EnterpriseModelReader.Elements(doc, new[] {"OST_ElectricalCircuit"}, null); }
		catch (Exception ex) { return EnterpriseElectricalRules.Audit(rows, "Electrical collector failed: " + ex.Message, true); }
		foreach (Element panel in panels) {
			try { rows.Add(ElectricalPanelRecord(doc, panel)); }
			catch { rows.Add(EnterpriseElectricalRules.Normalize(new Dictionary<string, object> {["element_id"] = Ids.Val(panel.Id, 0), ["record_kind"] = "panel", ["name"] = EnterpriseModelReader.Attempt(() => panel.Name) ?? "Panel"})); }
		}
		foreach (Element circuit in circuits) {
			try { rows.Add(ElectricalCircuitRecord(circuit)); }
			catch { rows.Add(EnterpriseElectricalRules.Normalize(new Dictionary<string, object> {["element_id"] = Ids.Val(circuit.Id, 0), ["record_kind"] = "circuit", ["name"] = EnterpriseModelReader.Attempt(() => circuit.Name) ?? "Circuit", ["panel_name"] = "?"})); }
		}
		return EnterpriseElectricalRules.Audit(rows, null, true);
	}
	/// <summary>
	/// The computed host area in square metres is tried first, and the "Glazing Area" parameter is
	/// used only when that gives null.
	/// </summary>
	private static double? GlazingArea(Document doc, Element element) {
		double? area = EnterpriseModelReader.Numeric(doc, element, new[] {"Area"}, new[] {"HOST_AREA_COMPUTED"}, UnitTypeId.SquareMeters);
		return area ?? EnterpriseModelReader.Numeric(doc, element, new[] {"Glazing Area"}, null, UnitTypeId.SquareMeters);
	}
}
