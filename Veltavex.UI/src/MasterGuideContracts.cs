/*
 * Declares the data contracts for a guide catalog kept as JSON. One root object holds lists of
 * tools, engines and role playbooks, and each playbook holds numbered steps that refer to a tool.
 * The DataMember names give the exact JSON keys, which here match the property names one for one.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;

namespace Veltavex.UI
{
    [DataContract]
    public sealed class MasterGuideToolEntry
    {
        /// <summary>
        /// Because each Name string is the JSON key, renaming a property leaves serialization
        /// unchanged, but editing a Name string stops existing catalog files from mapping onto that
        /// member.
        /// </summary>
        [DataMember(Name = "htmlReportSupported")] public bool htmlReportSupported { get; set; }
        /// <summary>
        /// The empty-string and empty-list defaults apply only to objects built in code. Data
        /// contract serializers create instances without running constructors or initializers, so
        /// keys absent from the JSON come back null.
        /// </summary>
        [DataMember(Name = "canonicalId")] public string canonicalId { get; set; } = "";
        [DataMember(Name = "toolId")] public string toolId { get; set; } = "";
        [DataMember(Name = "panel")] public string panel { get; set; } = "";
        [DataMember(Name = "category")] public string category { get; set; } = "";
        [DataMember(Name = "ribbonTitle")] public string ribbonTitle { get; set; } = "";
        [DataMember(Name = "turkishTitle")] public string turkishTitle { get; set; } = "";
        [DataMember(Name = "englishTitle")] public string englishTitle { get; set; } = "";
        [DataMember(Name = "purposeTr")] public string purposeTr { get; set; } = "";
        [DataMember(Name = "purposeEn")] public string purposeEn { get; set; } = "";
        [DataMember(Name = "workflowStepsTr")] public List<string> workflowStepsTr { get; set; } = new List<string>();
        [DataMember(Name = "workflowStepsEn")] public List<string> workflowStepsEn { get; set; } = new List<string>();
        [DataMember(Name = "buttonHighlightsTr")] public List<string> buttonHighlightsTr { get; set; } = new List<string>();
        [DataMember(Name = "buttonHighlightsEn")] public List<string> buttonHighlightsEn { get; set; } = new List<string>();
        [DataMember(Name = "capabilities")] public List<string> capabilities { get; set; } = new List<string>();
    }

    [DataContract]
    public sealed class MasterGuideEngineEntry
    {
        /// <summary>
        /// A missing wave key deserializes as 0, the default for int.
        /// </summary>
        [DataMember(Name = "wave")] public int wave { get; set; }
        [DataMember(Name = "engineId")] public string engineId { get; set; } = "";
        [DataMember(Name = "domain")] public string domain { get; set; } = "";
        [DataMember(Name = "domainLabelTr")] public string domainLabelTr { get; set; } = "";
        [DataMember(Name = "standard")] public string standard { get; set; } = "";
        [DataMember(Name = "titleTr")] public string titleTr { get; set; } = "";
        [DataMember(Name = "purposeTr")] public string purposeTr { get; set; } = "";
        [DataMember(Name = "howItWorksTr")] public string howItWorksTr { get; set; } = "";
        [DataMember(Name = "targetElementsTr")] public string targetElementsTr { get; set; } = "";
        [DataMember(Name = "supportsRemediation")] public bool supportsRemediation { get; set; }
        [DataMember(Name = "remediationTr")] public string remediationTr { get; set; } = "";
    }

    [DataContract]
    public sealed class MasterGuidePlaybookStep
    {
        /// <summary>
        /// The step number is stored as data, and nothing here checks it against the step's
        /// position in the playbook's list.
        /// </summary>
        [DataMember(Name = "step")] public int step { get; set; }
        [DataMember(Name = "toolId")] public string toolId { get; set; } = "";
        [DataMember(Name = "canonicalId")] public string canonicalId { get; set; } = "";
        [DataMember(Name = "actionTr")] public string actionTr { get; set; } = "";
    }

    [DataContract]
    public sealed class MasterGuidePlaybookEntry
    {
        [DataMember(Name = "roleId")] public string roleId { get; set; } = "";
        [DataMember(Name = "roleTitleTr")] public string roleTitleTr { get; set; } = "";
        [DataMember(Name = "roleSubtitleTr")] public string roleSubtitleTr { get; set; } = "";
        /// <summary>
        /// Steps are nested objects, so each one is written with its own step, toolId, canonicalId
        /// and actionTr keys.
        /// </summary>
        [DataMember(Name = "steps")] public List<MasterGuidePlaybookStep> steps { get; set; } = new List<MasterGuidePlaybookStep>();
    }

    [DataContract]
    public sealed class MasterGuideCatalogDto
    {
        [DataMember(Name = "tools")] public List<MasterGuideToolEntry> tools { get; set; } = new List<MasterGuideToolEntry>();
        [DataMember(Name = "engines")] public List<MasterGuideEngineEntry> engines { get; set; } = new List<MasterGuideEngineEntry>();
        [DataMember(Name = "playbooks")] public List<MasterGuidePlaybookEntry> playbooks { get; set; } = new List<MasterGuidePlaybookEntry>();
        /// <summary>
        /// Both counts are stored values rather than computed from the engines list or the
        /// supportsRemediation flags. Whoever writes the catalog has to keep them consistent with
        /// that list.
        /// </summary>
        [DataMember(Name = "remediableEngineCount")] public int remediableEngineCount { get; set; }
        [DataMember(Name = "totalEngineCount")] public int totalEngineCount { get; set; }
    }
}
