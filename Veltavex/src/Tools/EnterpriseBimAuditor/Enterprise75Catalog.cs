/*
 * Loads an engine catalogue from a JSON resource embedded in the assembly, parses it once and
 * caches it, then serves copies of its rows for user interface summaries. Engines hands out fresh
 * row dictionaries, and the three summary builders read them through small helpers that treat
 * missing or null fields as 0, false, a fallback text or a score of 100. Human-readable metadata
 * comes from the catalogue's "human_metadata" map when it has an entry for the id, and is
 * otherwise built from the id itself. Stage profiles choose engines by their wave number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor;

/// <summary>Static 75-engine catalogue and UI summary contract.</summary>
public static class Enterprise75Catalog
{
    /// <summary>
    /// The parse runs once, on first access, and every caller then shares the result; with this
    /// Lazy constructor a failed load is cached and thrown again on later accesses.
    /// </summary>
    private static readonly Lazy<Dictionary<string,object?>> Data=new(Load);
    private static Dictionary<string,object?> Load()
    {
        var asm=typeof(Enterprise75Catalog).Assembly;
        // Single throws unless exactly one resource name ends with the suffix, so the null check
        // below only catches a stream that cannot be opened.
        string res=asm.GetManifestResourceNames().Single(n=>n.EndsWith("EnterpriseBimAuditor.enterprise-catalog.json",StringComparison.Ordinal));
        using var s=asm.GetManifestResourceStream(res)??throw new InvalidDataException("Enterprise catalogue resource is missing.");
        // The cast assumes the JSON top level is an object, and later code assumes "engines" is a
        // list of objects.
        using var r=new StreamReader(s);return (Dictionary<string,object?>)Json.Parse(r.ReadToEnd(),128)!;
    }
    /// <summary>
    /// Each row is copied into a new ordinal dictionary so callers can add keys without touching
    /// the cached catalogue; nested values are still shared.
    /// </summary>
    public static List<Dictionary<string,object?>> Engines()=>((List<object?>)Data.Value["engines"]!).Cast<Dictionary<string,object?>>().Select(row=>new Dictionary<string,object?>(row,StringComparer.Ordinal)).ToList();
    public static Dictionary<string,object?> GetEngineHumanMetadata(string engineId)
    {
        // A null id becomes empty. Curated metadata is returned as a copy; without it a title is
        // built, for example "FIRE_RATING" becomes "fire rating" and then "Fire Rating", and fixed
        // Turkish texts fill the other fields.
        string id=(engineId??"").Trim();
        if(((Dictionary<string,object?>)Data.Value["human_metadata"]!).TryGetValue(id,out var raw)&&raw is Dictionary<string,object?> m)return new Dictionary<string,object?>(m,StringComparer.Ordinal);
        string title=CultureInfo.InvariantCulture.TextInfo.ToTitleCase(id.Replace('_',' ').ToLowerInvariant());
        return new(StringComparer.Ordinal){["title_tr"]=title,["purpose_tr"]=title+" standardı kapsamında otomatik BIM kalite ve koordinasyon denetimi yapar.",
            ["how_it_works_tr"]="İlgili Revit kategorilerini tarayarak kurallara uymayan elemanları puanlar ve listeler.",["target_elements_tr"]="Revit Model Elemanları",["remediation_tr"]="Seçili elemanları görünümde gösterir ve raporlar."};
    }
    public static Dictionary<string,object?> GetEnterprise75CatalogSummary()
    {
        var engines=Engines();
        // A row with no wave counts as wave 0, so 0 can appear in the list.
        var waves=engines.Select(r=>Number(r,"wave")).Distinct().OrderBy(w=>w).ToList();
        // A missing or empty domain is grouped under the empty string here, unlike the "General"
        // fallback in SummarizeEnterpriseWavesAndDomains.
        var domains=engines.GroupBy(r=>Text(r,"domain","")!,StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.Count(),StringComparer.Ordinal);
        // Metadata keys are merged into each copied row and replace any catalogue field with the
        // same name.
        foreach(var engine in engines)foreach(var kv in GetEngineHumanMetadata(Text(engine,"engine_id")??""))engine[kv.Key]=kv.Value;
        return new(StringComparer.Ordinal){["total_engines"]=engines.Count,["wave_count"]=waves.Count,["waves"]=waves,["domain_count"]=domains.Count,
            ["domain_breakdown"]=domains,["remediation_capable_count"]=engines.Count(r=>Flag(r,"supports_remediation")),["engines"]=engines};
    }
    public static Dictionary<string,object?> SummarizeEnterpriseWavesAndDomains(IEnumerable<IDictionary<string,object?>>? engines=null)
    {
        var list=engines!=null?engines.ToList():null;
        // A null or empty input falls back to the whole catalogue, so the averages below never see
        // an empty group.
        if(list==null||list.Count==0)list=Engines().Cast<IDictionary<string,object?>>().ToList();
        // A row without a score counts as 100, so scores 80 and missing average to 90.0.
        var waves=list.GroupBy(r=>Number(r,"wave")).OrderBy(g=>g.Key).Select(g=>new Dictionary<string,object?>(StringComparer.Ordinal){
            ["wave"]=g.Key,["engine_count"]=g.Count(),["remediable_count"]=g.Count(r=>Flag(r,"supports_remediation")),
            ["average_score"]=PyText.Round(g.Average(r=>Score(r)),1),["engine_ids"]=g.Select(r=>Text(r,"engine_id")).ToList()}).ToList();
        var domains=list.GroupBy(r=>Text(r,"domain","General")!,StringComparer.Ordinal).OrderBy(g=>g.Key,StringComparer.Ordinal).Select(g=>new Dictionary<string,object?>(StringComparer.Ordinal){
            ["domain"]=g.Key,["engine_count"]=g.Count(),["remediable_count"]=g.Count(r=>Flag(r,"supports_remediation")),["average_score"]=PyText.Round(g.Average(r=>Score(r)),1)}).ToList();
        return new(StringComparer.Ordinal){["total_engines"]=list.Count,["wave_count"]=waves.Count,["domain_count"]=domains.Count,["waves"]=waves,["domains"]=domains};
    }
    /// <summary>Enterprise RIBA/LOD human and machine handoff checks by project stage.</summary>
    public static Dictionary<string,object?> BuildStageGateEngineProfilesForRibaLod(string stage="LOD350")
    {
        var profiles=new Dictionary<string,(string Title,int[] Waves)>(StringComparer.Ordinal){["LOD200"]=("LOD 200 — Avan / Konsept Tasarım Kapısı",new[]{1,5,7}),
            ["LOD300"]=("LOD 300 — Kesin Proje & Mimari Ruhsat Kapısı",new[]{1,2,3,4,6,8}),["LOD350"]=("LOD 350 — Disiplinlerarası Koordinasyon & Delik/Çakışma Kapısı",new[]{1,2,4,5,7,9,10,12,14}),
            ["LOD400"]=("LOD 400 — Uygulama Projesi, Pafta & Metraj (BOQ) Kapısı",new[]{1,2,3,4,6,9,11,13,14}),["LOD500"]=("LOD 500 — As-Built, İşletme (FM / COBie) & Teslimat Kapısı",Enumerable.Range(1,15).ToArray())};
        // Input is trimmed and upper-cased, so " lod300 " selects LOD300; an empty or unknown
        // stage falls back to LOD350.
        string key=string.IsNullOrEmpty(stage)?"LOD350":stage.Trim().ToUpperInvariant();
        if(!profiles.ContainsKey(key))key="LOD350";
        var profile=profiles[key];
        // Rows with no wave count as 0 and so are never matched by any profile.
        var engines=Engines().Where(e=>profile.Waves.Contains(Number(e,"wave"))).ToList();
        // An engine id falls back to the "id" field and then to the empty string.
        return new(StringComparer.Ordinal){["stage"]=key,["title_tr"]=profile.Title,["waves_included"]=profile.Waves.OrderBy(w=>w).ToArray(),
            ["engine_count"]=engines.Count,["remediable_count"]=engines.Count(e=>Flag(e,"supports_remediation")),
            ["engine_ids"]=engines.Select(e=>Text(e,"engine_id",Text(e,"id",""))!).ToList()};
    }
    /// <summary>
    /// Convert throws on values it cannot turn into an int, such as non-numeric text.
    /// </summary>
    private static int Number(IDictionary<string,object?> row,string key)=>row.TryGetValue(key,out var v)&&v!=null?Convert.ToInt32(v,CultureInfo.InvariantCulture):0;
    /// <summary>
    /// A string value must parse as "true" or "false", or Convert throws.
    /// </summary>
    private static bool Flag(IDictionary<string,object?> row,string key)=>row.TryGetValue(key,out var v)&&v!=null&&Convert.ToBoolean(v,CultureInfo.InvariantCulture);
    /// <summary>
    /// An empty string counts as absent and yields the fallback.
    /// </summary>
    private static string? Text(IDictionary<string,object?> row,string key,string fallback="")=>row.TryGetValue(key,out var v)&&v!=null&&v.ToString()!=""?v.ToString():fallback;
    private static double Score(IDictionary<string,object?> row)=>row.TryGetValue("score",out var v)&&v!=null?Convert.ToDouble(v,CultureInfo.InvariantCulture):100;
}
