using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Tools;

namespace Veltavex.Shared.Studio
{
    /// <summary>
    /// UI routing/data-service layer shared between Revit and browser Studio runtimes.
    /// Uses shared <see cref="IVeltavexTool"/> routing plus optional Studio WebView handlers.
    /// </summary>
    public static class StudioRouter
    {
        // Studio-specific handler registry (optional adapters on top of IVeltavexTool).
        private static readonly object HandlerSync = new object();
        /// <summary>
        /// Every read and write of this map happens under HandlerSync. Each handler is stored under
        /// its trimmed id and under ToolRegistry's normalized form of that id, so both spellings
        /// resolve.
        /// </summary>
        private static readonly Dictionary<string, IStudioToolHandler> HandlersById = new Dictionary<string, IStudioToolHandler>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set once the reflection scan has run, so the scan happens at most once per process.
        /// </summary>
        private static bool _handlersDiscovered = false;

        /// <summary>
        /// Exact key names, matched after IsForbiddenUriSecretKey trims and lowercases them.
        /// Compound names such as "github_token" are caught by the suffix list instead.
        /// </summary>
        public static readonly IReadOnlyCollection<string> ForbiddenUriSecretKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "api_key","apikey","token","access_token","refresh_token","secret","password","passwd","pwd","authorization","auth_token","private_key","client_secret","webhook","webhook_url","teams_webhook","slack_webhook","connection_string"
        };

        /// <summary>
        /// Returns true when the key is listed or ends with a listed suffix. For example,
        /// "OpenAI_API_Key" lowercases to "openai_api_key", which ends with "_api_key". Blank or
        /// null keys are never treated as secrets.
        /// </summary>
        public static bool IsForbiddenUriSecretKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            var k = key.Trim().ToLowerInvariant();
            if (ForbiddenUriSecretKeys.Contains(k)) return true;
            foreach (var suffix in ForbiddenUriSecretSuffixes)
                if (k.EndsWith(suffix, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Suffixes are compared ordinally against the already-lowercased key, so they must stay
        /// lowercase.
        /// </summary>
        private static readonly string[] ForbiddenUriSecretSuffixes = new[]
        {
            "_api_key","_token","_secret","_password","_webhook"
        };

        /// <summary>
        /// Form-style URL decoding. '+' becomes a space and each "%XX" becomes one raw byte. Any
        /// other character is added as its UTF-8 bytes, so percent-encoded multibyte sequences and
        /// literal non-ASCII text can mix. The whole byte list is then decoded as UTF-8. For
        /// example, "a%20b+c" gives "a b c", and "%C3%A9" gives "é".
        /// </summary>
        public static string UnquoteUtf8(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            var normalized = raw.Replace('+', ' ');
            var bytes = new List<byte>(normalized.Length);
            int i = 0;
            while (i < normalized.Length)
            {
                // A '%' needs two following characters that parse as hex. Otherwise it is kept
                // literally: "50%" stays "50%".
                if (normalized[i] == '%' && i + 2 < normalized.Length && byte.TryParse(normalized.Substring(i + 1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var decoded))
                {
                    bytes.Add(decoded);
                    i += 3;
                }
                else
                {
                    char c = normalized[i];
                    if (c < 128) bytes.Add((byte)c); else { var enc = Encoding.UTF8.GetBytes(new[] { c }); bytes.AddRange(enc); }
                    i++;
                }
            }
            // If UTF-8 decoding throws, the plus-normalized text is returned undecoded.
            try { return Encoding.UTF8.GetString(bytes.ToArray()); } catch { return normalized; }
        }

        /// <summary>
        /// Tuple form of the overload below, for callers that want both results at once.
        /// </summary>
        public static (string SanitizedUri, List<string> StrippedSecretKeys) SanitizeVeltavexUri(string uri)
        {
            var stripped = new List<string>();
            var cleaned = SanitizeVeltavexUri(uri, out stripped);
            return (cleaned, stripped);
        }

        public static string SanitizeVeltavexUri(string uri, out List<string> strippedSecretKeys)
        {
            strippedSecretKeys = new List<string>();
            // Null or blank input gives an empty string. URIs with any other scheme come back
            // trimmed but otherwise unchanged.
            if (string.IsNullOrWhiteSpace(uri)) return string.Empty;
            var trimmed = uri.Trim();
            var lower = trimmed.ToLowerInvariant();
            string scheme, rest;
            // The scheme is matched case-insensitively, but the caller's original casing of the
            // prefix is kept in the output.
            if (lower.StartsWith("veltavex://", StringComparison.Ordinal)) { scheme = trimmed.Substring(0, "veltavex://".Length); rest = trimmed.Substring("veltavex://".Length); }
            else if (lower.StartsWith("revit://", StringComparison.Ordinal)) { scheme = trimmed.Substring(0, "revit://".Length); rest = trimmed.Substring("revit://".Length); }
            else return trimmed;

            var q = rest.IndexOf('?');
            // With no query there is nothing to strip.
            if (q < 0) return trimmed;
            var pathPart = rest.Substring(0, q);
            var queryPart = rest.Substring(q + 1);

            var kept = new List<string>();
            var pairs = queryPart.Split('&');
            foreach (var p in pairs)
            {
                if (string.IsNullOrEmpty(p)) continue;
                var idx = p.IndexOf('=');
                if (idx >= 0)
                {
                    // A key is tested after decoding and trimming, so a percent-encoded secret
                    // name is still recognised. Stripped names are reported in lowercase.
                    var key = UnquoteUtf8(p.Substring(0, idx)).Trim();
                    if (IsForbiddenUriSecretKey(key)) { strippedSecretKeys.Add(key.ToLowerInvariant()); continue; }
                }
                else
                {
                    // A bare flag with no '=' is checked the same way as a key.
                    var bareKey = UnquoteUtf8(p).Trim();
                    if (IsForbiddenUriSecretKey(bareKey)) { strippedSecretKeys.Add(bareKey.ToLowerInvariant()); continue; }
                }
                kept.Add(p);
            }

            // If every pair was stripped, the '?' is dropped too.
            if (kept.Count > 0)
                return scheme + pathPart + "?" + string.Join("&", kept);
            return scheme + pathPart;
        }


        /// <summary>Parse a veltavex:// or revit:// URI. Returns null if not a Studio URI.</summary>
        public static StudioUriRoute ParseVeltavexUri(string uri)
        {
            // Parsing mirrors SanitizeVeltavexUri: the same two schemes, and secret keys left out
            // of the query map and listed in the stripped list.
            if (string.IsNullOrWhiteSpace(uri)) return null;
            var trimmed = uri.Trim();
            var lower = trimmed.ToLowerInvariant();
            string rest;
            if (lower.StartsWith("veltavex://", StringComparison.Ordinal))
                rest = trimmed.Substring("veltavex://".Length);
            else if (lower.StartsWith("revit://", StringComparison.Ordinal))
                rest = trimmed.Substring("revit://".Length);
            else
                return null;

            string pathPart, queryPart;
            var q = rest.IndexOf('?');
            if (q >= 0)
            {
                pathPart = rest.Substring(0, q);
                queryPart = rest.Substring(q + 1);
            }
            else
            {
                pathPart = rest;
                queryPart = string.Empty;
            }

            var segments = pathPart.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (segments.Count == 0) return null;

            // The first segment is the lowercased category. Every later segment is read as
            // comma-separated integer ids, and parts that are not numbers are skipped silently.
            var category = segments[0].ToLowerInvariant();
            var ids = new List<long>();
            for (int i = 1; i < segments.Count; i++)
            {
                foreach (var part in segments[i].Split(','))
                {
                    // Path ids are added without a duplicate check, while ids from the query below
                    // skip values already present.
                    if (long.TryParse(part.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var id))
                        ids.Add(id);
                }
            }

            var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var stripped = new List<string>();
            if (!string.IsNullOrEmpty(queryPart))
            {
                foreach (var pair in queryPart.Split('&'))
                {
                    if (string.IsNullOrEmpty(pair)) continue;
                    var idx = pair.IndexOf('=');
                    if (idx >= 0)
                    {
                        var k = UnquoteUtf8(pair.Substring(0, idx)).Trim();
                        var v = UnquoteUtf8(pair.Substring(idx + 1)).Trim();
                        if (IsForbiddenUriSecretKey(k)) { stripped.Add(k.ToLowerInvariant()); continue; }
                        // Values are decoded and trimmed. A repeated key keeps its last value, and
                        // keys compare case-insensitively.
                        query[k] = v;
                    }
                    else
                    {
                        var k = UnquoteUtf8(pair).Trim();
                        if (IsForbiddenUriSecretKey(k)) { stripped.Add(k.ToLowerInvariant()); continue; }
                        // A bare key is stored as a flag with value "1".
                        query[k] = "1";
                    }
                }
            }

            foreach (var idKey in new[] { "id", "ids", "element_id", "element_ids" })
            {
                if (query.TryGetValue(idKey, out var idsRaw) && !string.IsNullOrEmpty(idsRaw))
                {
                    foreach (var part in idsRaw.Split(','))
                    {
                        if (long.TryParse(part.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var id) && !ids.Contains(id))
                            ids.Add(id);
                    }
                }
            }

            return new StudioUriRoute(category, ids, query, stripped);
        }

        /// <summary>
        /// Validate and dispatch a JSON postMessage from the Studio WebView helper (legacy DOM path).
        /// </summary>
        public static Dictionary<string, object> HandleSecureWebViewPostMessage(
            object rawMessage,
            Action<string, string> credentialStoreFn = null,
            Func<string, string> credentialLoadFn = null)
        {
            // Every key the caller may read is pre-filled, so early returns still give a complete
            // result.
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["handled"] = false, ["action"] = string.Empty, ["service"] = string.Empty,
                ["ok"] = false, ["has_secret"] = false, ["masked_preview"] = string.Empty, ["error"] = string.Empty
            };

            IDictionary<string, object> msg = null;
            // Accepts an already-parsed dictionary or a JSON object string. Any other input, or a
            // string not starting with '{', is returned unhandled with no error set.
            if (rawMessage is IDictionary<string, object> d) msg = d;
            else if (rawMessage is string s)
            {
                var t = s.Trim();
                if (!t.StartsWith("{", StringComparison.Ordinal)) return result;
                try { msg = Json.Parse(t) as IDictionary<string, object>; } catch { result["error"] = "invalid_json"; return result; }
            }
            if (msg == null) return result;

            var action = GetDictString(msg, "action").Trim().ToLowerInvariant();
            var service = GetDictString(msg, "service").Trim().ToLowerInvariant();
            // "key" is an alternative field name for the service.
            if (string.IsNullOrEmpty(service)) service = GetDictString(msg, "key").Trim().ToLowerInvariant();

            result["action"] = action;
            result["service"] = service;
            // Action, service and payload are filled even for actions not handled here, so the
            // caller can route those messages elsewhere.
            result["payload"] = msg;

            if (action != "save_credential" && action != "delete_credential" && action != "check_credential")
                return result;

            // From here on the message counts as handled, even when it then fails.
            result["handled"] = true;
            if (string.IsNullOrEmpty(service)) { result["error"] = "missing_service"; return result; }
            // Injected functions replace the DPAPI file store, for example in tests or another
            // runtime.
            var store = credentialStoreFn ?? StoreSecretDpapi;
            var load = credentialLoadFn ?? LoadSecretDpapi;

            try
            {
                if (action == "save_credential")
                {
                    var secret = GetDictString(msg, "secret");
                    if (string.IsNullOrEmpty(secret)) secret = GetDictString(msg, "value");
                    // The secret is passed on untrimmed, but has_secret and the preview use the
                    // trimmed text, so an all-whitespace secret is stored yet reported as empty.
                    store(service, secret);
                    var trimmed = !string.IsNullOrEmpty(secret) ? secret.Trim() : string.Empty;
                    result["ok"] = true;
                    result["has_secret"] = trimmed.Length > 0;
                    result["masked_preview"] = MaskSecretPreview(trimmed);
                }
                else if (action == "delete_credential")
                {
                    // An empty value makes the store remove the entry.
                    store(service, string.Empty);
                    result["ok"] = true; result["has_secret"] = false; result["masked_preview"] = string.Empty;
                }
                else if (action == "check_credential")
                {
                    // A null from the loader is treated as no secret.
                    var secret = (load(service) ?? string.Empty).Trim();
                    result["ok"] = true;
                    result["has_secret"] = secret.Length > 0;
                    result["masked_preview"] = MaskSecretPreview(secret);
                }
            }
            catch
            {
                // Any exception from the store or loader, including the IOException raised for an
                // unreadable credential file, becomes this generic error, so the message text
                // never reaches the page.
                result["ok"] = false;
                result["error"] = "credential_operation_failed";
            }
            return result;
        }
        /// <summary>
        /// Builds a self-invoking script that passes the payload to window[name] if it is a
        /// function and always fires a "veltavex:action-result" event with the same payload. Errors
        /// inside the page are caught.
        /// </summary>
        public static string BuildWebViewJsCallbackScript(string callbackName, object responsePayload)
        {
            var safeName = new StringBuilder();
            // Only letters, digits, '_' and '$' are kept, so "on-Result!" becomes "onResult". If
            // nothing survives, the default callback name is used.
            foreach (var ch in (callbackName ?? string.Empty))
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '$') safeName.Append(ch);
            var name = safeName.Length > 0 ? safeName.ToString() : "__veltavexOnStudioActionResult";
            string json;
            // The payload is inlined as a JSON literal. If serialization throws, a fixed error
            // object is sent instead.
            try { json = Json.Dumps(responsePayload ?? new Dictionary<string, object>()); } catch { json = "{\"ok\":false,\"error\":\"serialization_failed\"}"; }
            // The name goes in as a JSON string literal inside window[...], not as bare code.
            var quotedName = Json.Dumps(name);
            return "(function(){try{var fn=window[" + quotedName + "];if(typeof fn===\"function\"){fn(" + json + ");}window.dispatchEvent(new CustomEvent(\"veltavex:action-result\",{detail:" + json + "}));}catch(e){}})();";
        }

        /// <summary>Reload Studio with state restored from sessionStorage (old WebView helper).</summary>
        public static string BuildWebViewReloadWithStateScript(string fileUri, IDictionary<string, object> uiState = null)
        {
            // Only these four UI keys are carried over, and entries with null values are skipped.
            var stateDict = new Dictionary<string, object>(StringComparer.Ordinal);
            if (uiState != null)
                foreach (var k in new[] { "search", "scrollY", "activeFilter", "toast" })
                    if (uiState.TryGetValue(k, out var v) && v != null) stateDict[k] = v;

            string stateJson;
            try { stateJson = Json.Dumps(stateDict); } catch { stateJson = "{}"; }
            var fileJsLit = Json.Dumps(fileUri ?? string.Empty);
            // The state is written to sessionStorage under "__veltavex_studio_state" before
            // navigating. A storage failure is ignored so the reload still happens.
            // location.replace does not add a history entry.
            return "(function(){try{sessionStorage.setItem('__veltavex_studio_state', JSON.stringify(" + stateJson + "));}catch(e){}window.location.replace(" + fileJsLit + ");})();";
        }

        /// <summary>Register a Studio handler and optional WebView aliases.</summary>
        public static void RegisterHandler(IStudioToolHandler handler, params string[] aliases)
        {
            // A null handler is ignored. Keys that are already registered are overwritten by the
            // new handler.
            if (handler == null) return;
            lock (HandlerSync)
            {
                RegisterHandlerInternal(handler.ToolId, handler);
                if (aliases != null)
                {
                    foreach (var alias in aliases)
                        RegisterHandlerInternal(alias, handler);
                }
            }
        }

        /// <summary>Resolve a Studio handler by WebView tool id or manifest alias.</summary>
        public static bool TryGetHandler(string toolId, out IStudioToolHandler handler)
        {
            // Lookup order: the map is filled by discovery on first use, then checked with the
            // trimmed id, then with its normalized form. As a last resort the shared ToolRegistry
            // is asked for a tool that also implements IStudioToolHandler.
            handler = null;
            if (string.IsNullOrWhiteSpace(toolId)) return false;
            EnsureHandlersDiscovered();
            var key = toolId.Trim();
            var normalized = ToolRegistry.NormalizeToolKey(key);
            lock (HandlerSync)
            {
                if (HandlersById.TryGetValue(key, out handler) && handler != null) return true;
                if (HandlersById.TryGetValue(normalized, out handler) && handler != null) return true;
            }

            // The registry is queried outside the lock. A hit is cached under both its ToolId and
            // the requested id, so the next lookup is served from the map.
            if (ToolRegistry.TryGetTool(toolId, out var shared))
            {
                if (shared is IStudioToolHandler studio)
                {
                    RegisterHandler(studio, toolId);
                    handler = studio;
                    return true;
                }
            }

            return false;
        }

        private static void EnsureHandlersDiscovered()
        {
            // Double-checked flag: the unlocked read avoids locking after the first scan. The flag
            // is set before scanning, so a handler constructor that calls back into TryGetHandler
            // returns early instead of starting the scan again.
            if (_handlersDiscovered) return;
            lock (HandlerSync)
            {
                if (_handlersDiscovered) return;
                _handlersDiscovered = true;
                DiscoverHandlersFromAssembly(System.Reflection.Assembly.GetExecutingAssembly());
            }
        }

        /// <summary>
        /// Runs under HandlerSync, so its writes to the map are serialized.
        /// </summary>
        private static void DiscoverHandlersFromAssembly(System.Reflection.Assembly assembly)
        {
            if (assembly == null) return;
            Type[] types;
            // If some types fail to load, the types that did load are still scanned. Any other
            // failure skips discovery entirely.
            try { types = assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).Cast<Type>().ToArray(); }
            catch { return; }
            var handlerType = typeof(IStudioToolHandler);
            foreach (var type in types)
            {
                if (type == null || type.IsAbstract || type.IsInterface) continue;
                if (!handlerType.IsAssignableFrom(type)) continue;
                try
                {
                    // Only concrete types that Activator can construct with no arguments are
                    // registered. A type whose construction throws is skipped.
                    if (!(Activator.CreateInstance(type) is IStudioToolHandler instance)) continue;
                    RegisterHandlerInternal(instance.ToolId, instance);
                    // Each non-inherited VeltavexToolAttribute adds another id for the same
                    // instance.
                    foreach (var attr in type.GetCustomAttributes<VeltavexToolAttribute>(false))
                        RegisterHandlerInternal(attr.ToolId, instance);
                }
                catch { }
            }
        }

        /// <summary>
        /// Callers must already hold HandlerSync. Blank keys and null handlers are ignored.
        /// </summary>
        private static void RegisterHandlerInternal(string key, IStudioToolHandler handler)
        {
            if (string.IsNullOrWhiteSpace(key) || handler == null) return;
            var catalogKey = key.Trim();
            HandlersById[catalogKey] = handler;
            var normalized = ToolRegistry.NormalizeToolKey(catalogKey);
            if (!string.IsNullOrEmpty(normalized)) HandlersById[normalized] = handler;
        }

        // --- Credential store (Studio legacy path) ---
        // Secrets are protected with DPAPI (CryptProtectData, user scope) and kept in a per-user JSON file.

        private static string GetDictString(IDictionary<string, object> dict, string key)
        {
            // Missing keys and null values both read as an empty string, and other values are
            // converted with the invariant culture.
            if (dict.TryGetValue(key, out var v) && v != null)
                return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            return string.Empty;
        }

        private static string MaskSecretPreview(string secret)
        {
            if (string.IsNullOrEmpty(secret)) return string.Empty;
            // Secrets longer than six characters show only their last four, so "abcdefgh" becomes
            // "****efgh". Shorter secrets always show "****", so their length is not revealed.
            return secret.Length > 6 ? new string('*', secret.Length - 4) + secret.Substring(secret.Length - 4) : "****";
        }


        private static string GetSecretsFilePath()
        {
            // Uses the roaming application-data folder, or the temp folder if that path is empty.
            // A failure to create the folder is ignored here and shows up later when the file is
            // read or written.
            string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrEmpty(appData)) appData = System.IO.Path.GetTempPath();
            string folder = System.IO.Path.Combine(appData, "Veltavex", "settings");
            try { System.IO.Directory.CreateDirectory(folder); } catch { }
            return System.IO.Path.Combine(folder, "credentials.dpapi.json");
        }


        /// <summary>
        /// Rewrites the whole JSON store after changing one entry. Service names are trimmed and
        /// lowercased, so "OpenAI " and "openai" share an entry.
        /// </summary>
        private static void StoreSecretDpapi(string serviceName, string secretValue)
        {
            string key = (serviceName ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(key)) return;
            string path = GetSecretsFilePath();
            var existing = ReadSecretStore(path);
            // Throws rather than writing, so an existing file that cannot be read or parsed is not
            // replaced by a store holding only this entry.
            if (existing == null) throw new System.IO.IOException("Credential store could not be read.");

            if (string.IsNullOrEmpty(secretValue))
            {
                existing.Remove(key);
            }
            else
            {
                byte[] protectedBytes = DpapiProtect(Encoding.UTF8.GetBytes(secretValue));
                // If DPAPI returns nothing, the previous value for the key is left in place.
                if (protectedBytes != null)
                    existing[key] = "dpapi:" + Convert.ToBase64String(protectedBytes);
            }

            try
            {
                // A failed write is ignored and does not reach the caller.
                System.IO.File.WriteAllText(path, Json.Dumps(existing, 2), Encoding.UTF8);
            }
            catch { }
        }

        private static string LoadSecretDpapi(string serviceName)
        {
            string key = (serviceName ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(key)) return string.Empty;
            try
            {
                // An environment variable overrides the file, e.g. service "open-ai" reads
                // VELTAVEX_OPEN_AI_SECRET.
                string envKey = "VELTAVEX_" + key.ToUpperInvariant().Replace('-', '_') + "_SECRET";
                // A failure reading the environment falls through to the file store.
                string envVal = System.Environment.GetEnvironmentVariable(envKey);
                if (!string.IsNullOrWhiteSpace(envVal)) return envVal.Trim();
            }
            catch { }
            var store = ReadSecretStore(GetSecretsFilePath());
            if (store == null || !store.TryGetValue(key, out var raw) || raw == null) return string.Empty;
            string stored = Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            // Entries without the "dpapi:" prefix are treated as absent.
            if (!stored.StartsWith("dpapi:", StringComparison.Ordinal)) return string.Empty;
            try
            {
                var decoded = Convert.FromBase64String(stored.Substring("dpapi:".Length));
                var plain = DpapiUnprotect(decoded);
                // Bad base64 or a failed decryption, such as a file copied from another Windows
                // account, reads as no secret.
                return plain != null ? Encoding.UTF8.GetString(plain) : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Copies the plaintext into unmanaged memory and calls CryptProtectData without extra
        /// entropy. The output is copied into managed memory and freed with LocalFree, as DPAPI
        /// requires. Without the local-machine flag, only the same Windows user can decrypt. Empty
        /// input returns null.
        /// </summary>
        private static byte[] DpapiProtect(byte[] plainBytes)
        {
            if (plainBytes == null || plainBytes.Length == 0) return null;
            IntPtr pPlain = System.Runtime.InteropServices.Marshal.AllocHGlobal(plainBytes.Length);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(plainBytes, 0, pPlain, plainBytes.Length);
                DataBlob input = new DataBlob { cbData = plainBytes.Length, pbData = pPlain };
                DataBlob output;
                // A false return, for example when DPAPI would need to prompt, gives null instead
                // of throwing.
                if (!CryptProtectData(ref input, "VeltavexCredential", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptprotectUiForbidden, out output))
                    return null;
                try
                {
                    var outBytes = new byte[output.cbData];
                    System.Runtime.InteropServices.Marshal.Copy(output.pbData, outBytes, 0, output.cbData);
                    return outBytes;
                }
                finally
                {
                    if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pPlain);
            }
        }


        /// <summary>
        /// Mirror of DpapiProtect. The stored description is not requested, and null means the data
        /// could not be decrypted.
        /// </summary>
        private static byte[] DpapiUnprotect(byte[] cipherBytes)
        {
            if (cipherBytes == null || cipherBytes.Length == 0) return null;
            IntPtr pCipher = System.Runtime.InteropServices.Marshal.AllocHGlobal(cipherBytes.Length);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(cipherBytes, 0, pCipher, cipherBytes.Length);
                DataBlob input = new DataBlob { cbData = cipherBytes.Length, pbData = pCipher };
                DataBlob output;
                if (!CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptprotectUiForbidden, out output))
                    return null;
                try
                {
                    var outBytes = new byte[output.cbData];
                    System.Runtime.InteropServices.Marshal.Copy(output.pbData, outBytes, 0, output.cbData);
                    return outBytes;
                }
                finally
                {
                    if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pCipher);
            }
        }

        /// <summary>
        /// Returns a case-insensitive copy of the stored object. A missing file, an empty file or
        /// JSON that is not an object all read as an empty store. Read or parse errors return null,
        /// which callers treat differently from empty.
        /// </summary>
        private static Dictionary<string, object> ReadSecretStore(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    // An empty file holds no secrets and reads as an empty store.
                    var text = System.IO.File.ReadAllText(path, Encoding.UTF8);
                    var parsed = text.Trim().Length == 0 ? null : Json.Parse(text);
                    if (parsed is IDictionary<string, object> dict)
                        return new Dictionary<string, object>(dict, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch { return null; }
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }


        /// <summary>
        /// DPAPI flag that makes the call fail rather than show any user prompt.
        /// </summary>
        private const int CryptprotectUiForbidden = 0x1;

        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool CryptProtectData(
            ref DataBlob pPlainText,
            string szDataDescr,
            IntPtr pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            out DataBlob pCipherText);

        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pCipherText,
            IntPtr ppszDataDescr,
            IntPtr pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            out DataBlob pPlainText);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Matches the Win32 DATA_BLOB layout: a byte count followed by a data pointer. Sequential
        /// layout keeps that field order when marshalled.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }
    }
}
