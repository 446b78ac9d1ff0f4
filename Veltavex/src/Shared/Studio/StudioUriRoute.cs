/*
 * Defines a tool route from the Studio window that exposes its four fields both as typed
 * properties and as entries in a case-insensitive dictionary, so callers can read them either way.
 */
namespace Veltavex.Shared.Studio;

using System;
using System.Collections.Generic;

/// <summary>
/// Studio penceresinden gelen tool rotası; alanlarını sözlük anahtarları olarak da sunar.
/// </summary>
public sealed class StudioUriRoute : Dictionary<string, object?>
{
    public string Action { get; }
    public List<long> ElementIds { get; }
    public Dictionary<string, string> Query { get; }
    public List<string> BlockedSecretKeys { get; }

    public StudioUriRoute(string action, List<long> elementIds, Dictionary<string, string> query, List<string> blockedSecretKeys)
        : base(StringComparer.OrdinalIgnoreCase)
    {
        Action = action ?? string.Empty;
        ElementIds = elementIds ?? new List<long>();
        Query = query ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        BlockedSecretKeys = blockedSecretKeys ?? new List<string>();
        // The dictionary holds the same list and dictionary objects as the properties, so changes
        // made through either view show in both.
        this["action"] = Action;
        this["element_ids"] = ElementIds;
        this["query"] = Query;
        this["blocked_secret_keys"] = BlockedSecretKeys;
    }
}
