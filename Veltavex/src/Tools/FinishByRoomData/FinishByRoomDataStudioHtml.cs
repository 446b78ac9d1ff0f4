using System.Collections.Generic;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.FinishByRoomData;

/// <summary>
/// Binds the Finish By Room Data studio page: the language, mapping options, room parameter names,
/// status banner, per-room type choices, meta block and saved UI state reach the page script as one
/// JSON object, set before &lt;/body&gt;.
/// </summary>
public static class FinishByRoomDataStudioHtml
{
    public static string BindHtml(string baseHtml, IDictionary<string, string>? options = null, IReadOnlyList<string>? roomParams = null, string? statusBanner = null,
        string? choicesJson = null, string? metaJson = null, string lang = "tr", IDictionary<string, object?>? uiState = null)
    {
        var bound = new Dictionary<string, object?>
        {
            ["lang"] = (lang ?? "").Trim().ToLowerInvariant() == "en" ? "en" : "tr", ["options"] = options, ["room_params"] = roomParams, ["status"] = statusBanner,
            ["choices"] = Json.Parse(choicesJson ?? "{}"), ["meta"] = Json.Parse(metaJson ?? "{}"), ["ui_state"] = uiState,
        };
        // Escaping <, > and & keeps the JSON from closing the script tag.
        string json = Json.Serialize(bound).Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("&", "\\u0026");
        return baseHtml.Replace("</body>", "<script>window.RF_BOUND=" + json + ";</script></body>");
    }
}
