/*
 * Declares the serializable data contracts of the studio shell: a boot-state snapshot that bundles
 * access details, telemetry, model context and tool cards, a single inbound command shape, and the
 * results of credential and support actions. Each member's wire key is fixed by its DataMember
 * Name, not by the C# property name. Renaming a property therefore leaves the serialized form
 * unchanged, while editing a Name breaks any peer that reads the old key.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Veltavex.Core;

namespace Veltavex.UI;

/// <summary>
/// Account and access details. Strings start empty and lists start as new empty lists, so code that
/// builds one with new never sees null in these members.
/// </summary>
[DataContract]
public sealed class StudioAccessDto
{
    [DataMember(Name = "authorized")] public bool authorized { get; set; }
    [DataMember(Name = "communityAccess")] public bool communityAccess { get; set; }
    [DataMember(Name = "identity")] public string identity { get; set; } = "";
    [DataMember(Name = "email")] public string email { get; set; } = "";
    [DataMember(Name = "displayName")] public string displayName { get; set; } = "";
    [DataMember(Name = "company")] public string company { get; set; } = "";
    [DataMember(Name = "plan")] public string plan { get; set; } = "";
    [DataMember(Name = "isTrial")] public bool isTrial { get; set; }
    [DataMember(Name = "daysRemaining")] public int daysRemaining { get; set; }
    [DataMember(Name = "expiresAt")] public string expiresAt { get; set; } = "";
    [DataMember(Name = "machineCode")] public string machineCode { get; set; } = "";
    /// <summary>
    /// Plain string lists with no deduplication or validation at this level.
    /// </summary>
    [DataMember(Name = "allowedModules")] public List<string> allowedModules { get; set; } = new();
    [DataMember(Name = "freeToolIds")] public List<string> freeToolIds { get; set; } = new();
}

[DataContract]
public sealed class StudioBootStateDto
{
    /// <summary>
    /// When built with new, viewMode starts as "license" and activeCategory as "all", not empty.
    /// </summary>
    [DataMember(Name = "viewMode")] public string viewMode { get; set; } = "license";
    [DataMember(Name = "focusedToolId")] public string focusedToolId { get; set; } = "";
    [DataMember(Name = "activeCategory")] public string activeCategory { get; set; } = "all";
    /// <summary>
    /// lastReport is the only nullable member of the snapshot, so readers must handle its absence;
    /// the other nested members start as fresh instances.
    /// </summary>
    [DataMember(Name = "lastReport")] public ToolExecutionReport? lastReport { get; set; }
    [DataMember(Name = "telemetry")] public ModelTelemetrySummary telemetry { get; set; } = new();
    [DataMember(Name = "modelContext")] public ToolModelContext modelContext { get; set; } = new();
    [DataMember(Name = "access")] public StudioAccessDto access { get; set; } = new();
    [DataMember(Name = "tools")] public List<StudioToolCard> tools { get; set; } = new();
    [DataMember(Name = "statusText")] public string statusText { get; set; } = "";
}

/// <summary>
/// One flat shape carries every command: cmd names the action and the remaining members are
/// optional. When built with new, the unused strings stay null, elementId is 0 and both consent
/// flags are false.
/// </summary>
[DataContract]
public sealed class StudioWebCommand
{
    [DataMember(Name = "cmd")] public string cmd { get; set; } = "";
    [DataMember(Name = "toolId")] public string? toolId { get; set; }
    [DataMember(Name = "argument")] public string? argument { get; set; }
    [DataMember(Name = "category")] public string? category { get; set; }
    /// <summary>
    /// elementId is a long rather than a nullable value, so 0 stands in when no element is given.
    /// </summary>
    [DataMember(Name = "elementId")] public long elementId { get; set; }
    [DataMember(Name = "email")] public string? email { get; set; }
    [DataMember(Name = "password")] public string? password { get; set; }
    [DataMember(Name = "displayName")] public string? displayName { get; set; }
    [DataMember(Name = "company")] public string? company { get; set; }
    [DataMember(Name = "key")] public string? key { get; set; }
    [DataMember(Name = "service")] public string? service { get; set; }
    [DataMember(Name = "secret")] public string? secret { get; set; }
    [DataMember(Name = "value")] public string? value { get; set; }
    [DataMember(Name = "path")] public string? path { get; set; }
    [DataMember(Name = "kvkkConsent")] public bool kvkkConsent { get; set; }
    [DataMember(Name = "commercialConsent")] public bool commercialConsent { get; set; }
    [DataMember(Name = "viewMode")] public string? viewMode { get; set; }
    [DataMember(Name = "url")] public string? url { get; set; }
    [DataMember(Name = "message")] public string? message { get; set; }
    [DataMember(Name = "severity")] public string? severity { get; set; }
}

/// <summary>
/// Unlike the camelCase keys elsewhere in this file, these keys are snake_case (has_secret,
/// masked_preview), and peers must use them exactly.
/// </summary>
[DataContract]
public sealed class StudioCredentialResultDto
{
    [DataMember(Name = "ok")] public bool ok { get; set; }
    [DataMember(Name = "action")] public string action { get; set; } = "";
    [DataMember(Name = "has_secret")] public bool has_secret { get; set; }
    [DataMember(Name = "configured")] public bool configured { get; set; }
    [DataMember(Name = "service")] public string service { get; set; } = "";
    [DataMember(Name = "masked_preview")] public string masked_preview { get; set; } = "";
    [DataMember(Name = "error")] public string error { get; set; } = "";
}

/// <summary>
/// Minimal result: ok plus a reportId and message, both empty by default.
/// </summary>
[DataContract]
public sealed class StudioSupportResultDto
{
    [DataMember(Name = "ok")] public bool ok { get; set; }
    [DataMember(Name = "reportId")] public string reportId { get; set; } = "";
    [DataMember(Name = "message")] public string message { get; set; } = "";
}
