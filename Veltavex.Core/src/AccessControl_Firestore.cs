/*
 * Maps Firestore-style document JSON, in which every field is an object with one typed value slot,
 * onto data-contract classes, and reads license card fields from it. Parse deserializes the raw
 * JSON. The typed accessors then fetch a required field and read the slot they expect, throwing
 * ArgumentException when the field is absent or the slot is empty. DeviceBindingPatch goes the
 * other way: it copies the current devices array, appends an entry for a machine code, and
 * serializes a document that holds only that array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Veltavex.Core
{
    [DataContract]
    internal sealed class FirestoreDocument
    {
        [DataMember(Name = "fields")] public Dictionary<string, FirestoreValue> Fields { get; set; } = new Dictionary<string, FirestoreValue>();
        [DataMember(Name = "updateTime", EmitDefaultValue = false)] public string UpdateTime { get; set; }

        /// <summary>
        /// Every failure, including a null json and the missing-fields check, is rethrown as an
        /// ArgumentException that wraps the original, so callers handle a single exception type.
        /// </summary>
        public static FirestoreDocument Parse(string json)
        {
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    // UseSimpleDictionaryFormat makes the serializer treat Fields as a plain JSON
                    // object keyed by field name; without it the dictionary is expected as an
                    // array of key/value pairs and real documents would not map.
                    var serializer = new DataContractJsonSerializer(typeof(FirestoreDocument), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    var doc = serializer.ReadObject(stream) as FirestoreDocument;
                    if (doc?.Fields == null) throw new ArgumentException("Lisans kartı alanları eksik.");
                    return doc;
                }
            }
            catch (Exception ex) { throw new ArgumentException("Lisans kartı okunamadı.", ex); }
        }

        /// <summary>
        /// The existing devices are copied into a new list, so this document's own Fields stay
        /// unchanged. A missing devices field or an array with no values starts from empty. Nothing
        /// is de-duplicated here, so binding the same code twice appends two entries; DeviceIds
        /// later collapses them. The returned JSON holds only the devices field, and updateTime is
        /// left out because EmitDefaultValue is false.
        /// </summary>
        public string DeviceBindingPatch(string machineCode)
        {
            var devices = Fields.TryGetValue("devices", out var oldDevices) ? new List<FirestoreValue>(oldDevices.ArrayValue?.Values ?? new List<FirestoreValue>()) : new List<FirestoreValue>();
            devices.Add(new FirestoreValue { MapValue = new FirestoreDocument { Fields = new Dictionary<string, FirestoreValue>
            {
                ["hwid"] = new FirestoreValue { StringValue = machineCode },
                ["machineName"] = new FirestoreValue { StringValue = Environment.MachineName },
                ["revitVersion"] = new FirestoreValue { StringValue = "2023-2027" },
                ["lastLogin"] = new FirestoreValue { StringValue = AccessControl.UtcNow.ToString("O", CultureInfo.InvariantCulture) }
            } } });
            var patch = new FirestoreDocument { Fields = new Dictionary<string, FirestoreValue>
            {
                ["devices"] = new FirestoreValue { ArrayValue = new FirestoreArray { Values = devices } }
            } };
            var serializer = new DataContractJsonSerializer(typeof(FirestoreDocument), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var ms = new MemoryStream()) { serializer.WriteObject(ms, patch); return Encoding.UTF8.GetString(ms.ToArray()); }
        }

        private FirestoreValue Required(string key)
        {
            if (!Fields.TryGetValue(key, out var value) || value == null) throw new ArgumentException("Lisans alanı eksik: " + key);
            return value;
        }
        public bool IsTimestamp(string key) => Required(key).TimestampValue != null;
        /// <summary>
        /// Either the string slot or the timestamp slot is accepted, so timestamp fields can be
        /// read as raw text.
        /// </summary>
        public string String(string key) => Required(key).StringValue ?? Required(key).TimestampValue ?? throw new ArgumentException("Geçersiz lisans alanı: " + key);
        /// <summary>
        /// Returns null both when the key is absent and when neither the string slot nor the
        /// timestamp slot is set.
        /// </summary>
        public string OptionalString(string key) => Fields.TryGetValue(key, out var value) ? value?.StringValue ?? value?.TimestampValue : null;
        /// <summary>
        /// The integer arrives as a string and is parsed here, so text that int.TryParse rejects or
        /// that is outside the int range raises ArgumentException.
        /// </summary>
        public int Integer(string key) => int.TryParse(Required(key).IntegerValue, out var value) ? value : throw new ArgumentException("Geçersiz lisans alanı: " + key);
        /// <summary>
        /// A missing array slot throws, an array with no values gives an empty list, and any
        /// element without a string value throws.
        /// </summary>
        public List<string> Strings(string key) => (Required(key).ArrayValue ?? throw new ArgumentException("Geçersiz liste: " + key)).Values?.Select(v => v.StringValue ?? throw new ArgumentException("Geçersiz liste: " + key)).ToList() ?? new List<string>();
        public List<string> DeviceIds()
        {
            // A document with no devices field counts as having no bound devices rather than as an
            // error.
            if (!Fields.ContainsKey("devices")) return new List<string>();
            var values = (Required("devices").ArrayValue ?? throw new ArgumentException("Cihaz listesi geçersiz.")).Values ?? new List<FirestoreValue>();
            // Each entry must be a map with an hwid string. Duplicates are dropped ignoring case,
            // so "ABC" and "abc" count once, keeping the first one seen.
            return values.Select(v => v.MapValue?.String("hwid") ?? throw new ArgumentException("Cihaz kimliği eksik.")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// Only one slot is expected to be set. Because nulls are not emitted, a serialized value shows
    /// just that slot, for example {"stringValue":"x"}.
    /// </summary>
    [DataContract]
    internal sealed class FirestoreValue
    {
        [DataMember(Name = "stringValue", EmitDefaultValue = false)] public string StringValue { get; set; }
        [DataMember(Name = "timestampValue", EmitDefaultValue = false)] public string TimestampValue { get; set; }
        [DataMember(Name = "integerValue", EmitDefaultValue = false)] public string IntegerValue { get; set; }
        [DataMember(Name = "arrayValue", EmitDefaultValue = false)] public FirestoreArray ArrayValue { get; set; }
        [DataMember(Name = "mapValue", EmitDefaultValue = false)] public FirestoreDocument MapValue { get; set; }
    }

    [DataContract]
    internal sealed class FirestoreArray
    {
        /// <summary>
        /// Stays null when the JSON array object has no values member, which every reader above
        /// treats as an empty list.
        /// </summary>
        [DataMember(Name = "values", EmitDefaultValue = false)] public List<FirestoreValue> Values { get; set; }
    }
}
