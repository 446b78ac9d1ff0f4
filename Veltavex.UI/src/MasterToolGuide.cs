/*
 * Exposes one fixed catalog of tools, engines and role playbooks from static arrays, as read-only
 * lists, as a typed snapshot with engine counts, or as JSON text built lazily.
 */
using System.Linq;

namespace Veltavex.UI
{
public static partial class MasterToolGuide
{
	/// <summary>
	/// Lazy builds the JSON text once, on the first GetCatalogJson call, then reuses it.
	/// </summary>
	private static readonly System.Lazy<string> s_catalogJson;

	private static readonly MasterGuideToolEntry[] s_tools;

	private static readonly MasterGuidePlaybookEntry[] s_playbooks;

	private static readonly MasterGuideEngineEntry[] s_engines;

	public static System.Collections.Generic.IReadOnlyList<MasterGuideToolEntry> GetAll21Tools()
	{
		return MasterToolGuide.s_tools;
	}

	public static System.Collections.Generic.IReadOnlyList<MasterGuideToolEntry> GetAllTools()
	{
		// Alias of GetAll21Tools that returns the same array instance.
		return MasterToolGuide.GetAll21Tools();
	}

	public static System.Collections.Generic.IReadOnlyList<MasterGuideEngineEntry> GetAll75Engines()
	{
		return MasterToolGuide.s_engines;
	}

	public static System.Collections.Generic.IReadOnlyList<MasterGuidePlaybookEntry> GetRolePlaybooks()
	{
		return MasterToolGuide.s_playbooks;
	}

	/// <summary>Typed snapshot of the catalog for callers that want typed access without
	/// going through the JSON round-trip.</summary>
	public static MasterGuideCatalogDto GetCatalogDto()
	{
		// Each list is a new copy, so editing the DTO leaves the shared arrays unchanged. With 3
		// of 5 engines flagged supportsRemediation, remediableEngineCount is 3 and
		// totalEngineCount is 5.
		return new MasterGuideCatalogDto { tools = new System.Collections.Generic.List<MasterGuideToolEntry>(MasterToolGuide.s_tools), engines = new System.Collections.Generic.List<MasterGuideEngineEntry>(MasterToolGuide.s_engines), playbooks = new System.Collections.Generic.List<MasterGuidePlaybookEntry>(MasterToolGuide.s_playbooks), remediableEngineCount = MasterToolGuide.s_engines.Count<MasterGuideEngineEntry>((MasterGuideEngineEntry e) =>
		{
			return e.supportsRemediation;
		}), totalEngineCount = MasterToolGuide.s_engines.Length};
	}

	public static string GetCatalogJson()
	{
		return MasterToolGuide.s_catalogJson.Value;
	}

}
}
