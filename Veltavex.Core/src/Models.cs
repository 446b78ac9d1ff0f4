/*
 * Data contracts passed as JSON between the host and the tool interface: tool cards, a model
 * summary, the payload of a tool action, lists from the model, and result reports. The DataMember
 * attributes give no names, so the lowercase property names are the JSON keys.
 * DataContractJsonSerializer creates objects without running constructors, so the property
 * initializers only apply to instances built in code; deserialized members missing from the JSON
 * stay null. ToolActionPayload holds the only logic here: Parse turns an argument string into a
 * payload, and its getters look up option values by key, ignoring case, and return a fallback when
 * a value is missing or does not parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Veltavex.Core
{
    /// <summary>
    /// The initializers give a card built in code a usable state, such as the manage category,
    /// active status and no tags.
    /// </summary>
    [DataContract]
    public sealed class StudioToolCard
    {
        [DataMember] public string id { get; set; } = "";
        [DataMember] public string title { get; set; } = "";
        [DataMember] public string subtitle { get; set; } = "";
        [DataMember] public string category { get; set; } = "manage";
        [DataMember] public string categoryLabel { get; set; } = "Manage";
        [DataMember] public string moduleId { get; set; } = "solve";
        [DataMember] public bool requiresPro { get; set; }
        [DataMember] public string status { get; set; } = "active";
        [DataMember] public string badge { get; set; } = "⚡ Yerel C# • Hazır";
        [DataMember] public string icon { get; set; } = "⚡";
        [DataMember] public string iconDataUri { get; set; } = "";
        [DataMember] public string iconDarkDataUri { get; set; } = "";
        [DataMember] public bool freeAfterTrial { get; set; }
        [DataMember] public List<string> tags { get; set; } = new List<string>();
    }

    /// <summary>
    /// These defaults only hold for summaries created in code; a deserialized summary takes its
    /// numbers from the JSON, or zero and null where members are missing.
    /// </summary>
    [DataContract]
    public sealed class ModelTelemetrySummary
    {
        [DataMember] public string modelName { get; set; } = "Proje";
        [DataMember] public string revitVersion { get; set; } = "2026";
        [DataMember] public bool isPreview { get; set; }
        [DataMember] public int roomCount { get; set; }
        [DataMember] public int areaCount { get; set; }
        [DataMember] public int wallCount { get; set; }
        [DataMember] public int sheetCount { get; set; }
        [DataMember] public int viewCount { get; set; }
        [DataMember] public int warningCount { get; set; }
        [DataMember] public int linkCount { get; set; }
        [DataMember] public int healthScore { get; set; } = 92;
    }

    [DataContract]
    public sealed class ToolOptionPair
    {
        [DataMember] public string key { get; set; } = "";
        [DataMember] public string val { get; set; } = "";
    }

    [DataContract]
    public sealed class ToolMultiOptionPair
    {
        [DataMember] public string key { get; set; } = "";
        [DataMember] public List<string> vals { get; set; } = new List<string>();
    }

    [DataContract]
    public sealed class ToolActionPayload
    {
        [DataMember] public string subAction { get; set; } = "run";
        [DataMember] public List<ToolOptionPair> options { get; set; } = new List<ToolOptionPair>();
        [DataMember] public List<ToolMultiOptionPair> multiOptions { get; set; } = new List<ToolMultiOptionPair>();
        [DataMember] public List<long> selectedIds { get; set; } = new List<long>();

        /// <summary>
        /// The null check matters for deserialized payloads, where options can be null. With
        /// duplicate keys the first match wins. A null val falls through to the fallback, and a
        /// found value is returned trimmed.
        /// </summary>
        public string GetString(string key, string fallback = "")
        {
            if (options != null)
            {
                var found = options.FirstOrDefault(o => string.Equals(o.key, key, StringComparison.OrdinalIgnoreCase));
                if (found != null && found.val != null) return found.val.Trim();
            }
            return fallback;
        }

        /// <summary>
        /// Only the listed tokens are recognized, ignoring case. Blank or unrecognized text such as
        /// "maybe" returns the fallback rather than false.
        /// </summary>
        public bool GetBool(string key, bool fallback = false)
        {
            var v = GetString(key, "");
            if (string.IsNullOrWhiteSpace(v)) return fallback;
            if (string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "1", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "on", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(v, "false", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "0", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "no", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "off", StringComparison.OrdinalIgnoreCase)) return false;
            return fallback;
        }

        /// <summary>
        /// Commas become dots before the invariant parse, so "2,5" gives 2.5. A value like
        /// "1,234.5" becomes "1.234.5", fails to parse and returns the fallback.
        /// </summary>
        public double GetDouble(string key, double fallback = 0)
        {
            if (double.TryParse(GetString(key, "").Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
            return fallback;
        }

        /// <summary>
        /// An exact integer is tried first. Otherwise the value is read as a double and rounded
        /// with Math.Round's default to-even rule: "2,5" gives 2 and "3.5" gives 4.
        /// </summary>
        public int GetInt(string key, int fallback = 0)
        {
            var v = GetString(key, "");
            if (int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i)) return i;
            if (double.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return (int)Math.Round(d);
            return fallback;
        }

        /// <summary>
        /// A multi-option entry with at least one value takes priority, with blank items dropped
        /// and the rest trimmed. Otherwise the single option of the same key is split on comma,
        /// semicolon or pipe, so "A; B||C" gives A, B and C. With neither, the result is an empty
        /// list, never null.
        /// </summary>
        public List<string> GetList(string key)
        {
            if (multiOptions != null)
            {
                var found = multiOptions.FirstOrDefault(m => string.Equals(m.key, key, StringComparison.OrdinalIgnoreCase));
                if (found?.vals != null && found.vals.Count > 0) return found.vals.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
            }
            var raw = GetString(key, "");
            if (!string.IsNullOrWhiteSpace(raw)) return raw.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            return new List<string>();
        }

        /// <summary>
        /// Blank input means an audit. Text starting with a brace is tried as JSON. If it is
        /// malformed, or it is plain text like "export", the whole trimmed text becomes subAction
        /// and the lists stay empty. A parsed payload can carry null for members absent from the
        /// JSON, including subAction and selectedIds.
        /// </summary>
        public static ToolActionPayload Parse(string argument)
        {
            if (string.IsNullOrWhiteSpace(argument)) return new ToolActionPayload { subAction = "audit" };
            var trimmed = argument.Trim();
            if (trimmed.StartsWith("{"))
            {
                try
                {
                    using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(trimmed)))
                    {
                        // No dictionary settings are needed because options are sent as arrays of
                        // key/val objects, not as JSON maps.
                        var serializer = new DataContractJsonSerializer(typeof(ToolActionPayload));
                        if (serializer.ReadObject(ms) is ToolActionPayload p) return p;
                    }
                }
                catch { }
            }
            return new ToolActionPayload { subAction = trimmed };
        }
    }

    [DataContract]
    public sealed class ToolModelContext
    {
        [DataMember] public List<string> levels { get; set; } = new List<string>();
        [DataMember] public List<string> views { get; set; } = new List<string>();
        [DataMember] public List<string> viewTemplates { get; set; } = new List<string>();
        [DataMember] public List<string> schedules { get; set; } = new List<string>();
        [DataMember] public List<string> wallTypes { get; set; } = new List<string>();
        [DataMember] public List<string> floorTypes { get; set; } = new List<string>();
        [DataMember] public List<string> ceilingTypes { get; set; } = new List<string>();
        [DataMember] public List<string> lineStyles { get; set; } = new List<string>();
        [DataMember] public List<string> dimensionTypes { get; set; } = new List<string>();
        [DataMember] public List<string> elevationTypes { get; set; } = new List<string>();
        [DataMember] public List<string> categories { get; set; } = new List<string>();
        [DataMember] public List<string> links { get; set; } = new List<string>();
        [DataMember] public List<string> rooms { get; set; } = new List<string>();
        [DataMember] public List<string> roomParameters { get; set; } = new List<string>();
        [DataMember] public List<string> wallParameters { get; set; } = new List<string>();
        [DataMember] public List<string> hostedParameters { get; set; } = new List<string>();
        [DataMember] public List<string> hostedFamilyTypes { get; set; } = new List<string>();
        [DataMember] public List<string> titleBlocks { get; set; } = new List<string>();
    }

    /// <summary>
    /// A row is PASS unless its status is set otherwise; elementId is a long so that large element
    /// ids fit.
    /// </summary>
    [DataContract]
    public sealed class ToolResultRow
    {
        [DataMember] public long elementId { get; set; }
        [DataMember] public string code { get; set; } = "";
        [DataMember] public string name { get; set; } = "";
        [DataMember] public string category { get; set; } = "";
        [DataMember] public string metric { get; set; } = "";
        [DataMember] public string status { get; set; } = "PASS";
        [DataMember] public string detail { get; set; } = "";
    }

    /// <summary>
    /// The three counts are separate members and are not derived from rows here, so whoever fills
    /// the report must keep them consistent with the rows.
    /// </summary>
    [DataContract]
    public sealed class ToolExecutionReport
    {
        [DataMember] public string toolId { get; set; } = "";
        [DataMember] public string toolTitle { get; set; } = "";
        [DataMember] public string summary { get; set; } = "";
        [DataMember] public int passCount { get; set; }
        [DataMember] public int warnCount { get; set; }
        [DataMember] public int failCount { get; set; }
        [DataMember] public string executedAt { get; set; } = "";
        [DataMember] public string htmlReportPath { get; set; } = "";
        [DataMember] public string csvReportPath { get; set; } = "";
        [DataMember] public List<ToolResultRow> rows { get; set; } = new List<ToolResultRow>();
    }
}
