/*
 * Resolves an API key for each AI provider from three sources in a fixed order: an in-memory
 * session map, an environment variable, and a Windows DPAPI-encrypted store. The encrypted store
 * is a per-provider file, with a shared JSON secrets file as fallback. Every public entry point
 * passes the provider through NormalizeProvider, and every write path passes the key through
 * ValidateApiKey, so bad input throws before anything is stored. Saving writes the per-provider
 * file and mirrors the key into the shared file, and clearing removes the session entry and both
 * file entries. Read and write failures on either file are swallowed and treated as no key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.AiQcChecker;

public static class AiCredentialStore
{
    /// <summary>
    /// Keys kept only in this process's memory, shared by all callers, lost on exit, and keyed by
    /// normalized provider id.
    /// </summary>
    private static readonly Dictionary<string, string> SessionKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Providers not listed here get their id upper-cased plus "_API_KEY", so "openai" reads
    /// OPENAI_API_KEY.
    /// </summary>
    private static readonly Dictionary<string, string> EnvNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "gemini", "GEMINI_API_KEY" }
    };

    /// <summary>
    /// Allowed key alphabet is ASCII letters, digits and _ - . ~ + / =.
    /// </summary>
    private static readonly Regex SafeKeyRegex = new Regex(@"^[A-Za-z0-9_\-\.~+/=]+$", RegexOptions.Compiled);

    /// <summary>
    /// Null becomes "gemini", and other input is trimmed and lower-cased, so " Gemini " yields
    /// "gemini". Blank input, or any character other than a letter, digit, '_' or '-', throws. This
    /// keeps dots and path separators out of the file name built from the id.
    /// </summary>
    private static string NormalizeProvider(string provider)
    {
        string raw = (provider ?? "gemini").Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(raw))
            throw new ArgumentException("Provider is required.");
        foreach (char c in raw)
        {
            if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-'))
                throw new ArgumentException("Invalid provider name.");
        }
        return raw;
    }

    /// <summary>
    /// Returns the trimmed key or throws ArgumentException. The key must be 16 to 512 characters
    /// after trimming, with every character in ASCII 33 to 126 and also matching SafeKeyRegex. A
    /// key containing '#', for example, passes the range check but fails the regex.
    /// </summary>
    public static string ValidateApiKey(string apiKey)
    {
        string value = (apiKey ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(value))
            throw new ArgumentException("API key cannot be empty.");
        if (value.Length < 16)
            throw new ArgumentException("API key looks too short (minimum 16 characters).");
        if (value.Length > 512)
            throw new ArgumentException("API key exceeds maximum length.");
        foreach (char c in value)
        {
            if (c < 33 || c > 126)
                throw new ArgumentException("API key must contain printable non-whitespace ASCII characters.");
        }
        if (!SafeKeyRegex.IsMatch(value))
            throw new ArgumentException("API key contains unsupported special characters.");
        return value;
    }

    /// <summary>
    /// Never throws. A blank key gives "Not configured" and 1 to 8 characters give "****". A
    /// 20-character key shows its first four characters, "...", its last four, and " (20 chars)".
    /// </summary>
    public static string MaskApiKeyForDisplay(string apiKey)
    {
        string value = (apiKey ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(value))
            return "Not configured";
        if (value.Length <= 8)
            return "****";
        return value.Substring(0, 4) + "..." + value.Substring(value.Length - 4) + " (" + value.Length + " chars)";
    }

    private static string CredentialFilePath(string provider = "gemini")
    {
        string providerId = NormalizeProvider(provider);
        string dir = UserConfig.UserDirectory("credentials");
        return Path.Combine(dir, providerId + ".dpapi");
    }

    public static string GetSessionApiKey(string provider = "gemini")
    {
        string providerId = NormalizeProvider(provider);
        string value;
        if (SessionKeys.TryGetValue(providerId, out value) && !string.IsNullOrWhiteSpace(value))
            return value.Trim();
        return null;
    }

    public static void SetSessionApiKey(string apiKey, string provider = "gemini")
    {
        string providerId = NormalizeProvider(provider);
        SessionKeys[providerId] = ValidateApiKey(apiKey);
    }

    public static void ClearSessionApiKey(string provider = "gemini")
    {
        string providerId = NormalizeProvider(provider);
        SessionKeys.Remove(providerId);
    }

    /// <summary>
    /// The variable is read on every call, so changes to the process environment take effect at
    /// once. A blank value returns null.
    /// </summary>
    public static string GetEnvApiKey(string provider = "gemini")
    {
        string providerId = NormalizeProvider(provider);
        string envName = EnvNames.TryGetValue(providerId, out string mapped)
            ? mapped
            : providerId.ToUpperInvariant() + "_API_KEY";
        string value = Environment.GetEnvironmentVariable(envName);
        if (!string.IsNullOrWhiteSpace(value))
            return value.Trim();
        return null;
    }

    private static string StudioSecretsFilePath()
    {
        return Path.Combine(UserConfig.UserDirectory("settings"), "credentials.dpapi.json");
    }

    // The shared secrets file stores per-provider secrets as "dpapi:<base64>"
    // (Windows user DPAPI); other values are ignored.
    private static string ReadStudioDpapiSecret(string providerName)
    {
        // Any failure returns null instead of an exception: a missing entry, a non-string value,
        // bad base64, malformed JSON, or a blob protected for another Windows user. Unlike
        // SaveApiKey's per-provider file, no entropy is used here.
        string path = StudioSecretsFilePath();
        if (!File.Exists(path))
            return null;
        try
        {
            if (!(Json.Parse(File.ReadAllText(path, Encoding.UTF8), 128) is IDictionary<string, object> map))
                return null;
            object stored;
            if (!map.TryGetValue(providerName, out stored) || !(stored is string text))
                return null;
            text = text.Trim();
            if (!text.StartsWith("dpapi:", StringComparison.Ordinal))
                return null;
            byte[] protectedBytes = Convert.FromBase64String(text.Substring("dpapi:".Length));
            byte[] plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            string value = Encoding.UTF8.GetString(plain).Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }

    private static void WriteStudioDpapiSecret(string providerName, string secret)
    {
        // Best-effort mirror into the shared secrets file.
        try
        {
            string path = StudioSecretsFilePath();
            // Existing entries are copied first so other providers' secrets survive. If the file
            // parses to something other than an object, it is rewritten holding only this
            // provider's entry.
            Dictionary<string, object> map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(path))
            {
                if (Json.Parse(File.ReadAllText(path, Encoding.UTF8), 128) is IDictionary<string, object> existing)
                {
                    foreach (KeyValuePair<string, object> pair in existing)
                        map[pair.Key] = pair.Value;
                }
            }
            byte[] plain = Encoding.UTF8.GetBytes(secret);
            // Protected without entropy because ReadStudioDpapiSecret passes null when it
            // unprotects.
            byte[] protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            map[providerName] = "dpapi:" + Convert.ToBase64String(protectedBytes);
            UserConfig.AtomicWrite(path, Json.Serialize(map, false, 2, false, false) + "\n");
        }
        catch
        {
        }
    }

    private static void RemoveStudioDpapiSecret(string providerName)
    {
        try
        {
            string path = StudioSecretsFilePath();
            if (!File.Exists(path))
                return;
            if (!(Json.Parse(File.ReadAllText(path, Encoding.UTF8), 128) is IDictionary<string, object> existing))
                return;
            // The case-insensitive copy lets removal match regardless of stored casing. The file
            // is rewritten only when an entry was actually removed.
            Dictionary<string, object> map = new Dictionary<string, object>(existing, StringComparer.OrdinalIgnoreCase);
            if (map.Remove(providerName))
                UserConfig.AtomicWrite(path, Json.Serialize(map, false, 2, false, false) + "\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Validation runs first, so an invalid key throws before any file is touched. The entropy
    /// string ties the blob to the provider id, so it decrypts only under that same id.
    /// </summary>
    public static void SaveApiKey(string apiKey, string provider = "gemini")
    {
        string providerId = NormalizeProvider(provider);
        string key = ValidateApiKey(apiKey);
        byte[] plain = Encoding.UTF8.GetBytes(key);
        byte[] entropy = Encoding.UTF8.GetBytes("Veltavex:" + providerId + ":v1");
        byte[] protectedBytes = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
        UserConfig.AtomicWriteBytes(CredentialFilePath(providerId), protectedBytes);
        WriteStudioDpapiSecret(providerId, key);
    }

    /// <summary>
    /// A read or decrypt failure, or an empty decrypted value, falls through to the shared secrets
    /// file, which may itself return null.
    /// </summary>
    public static string GetSavedApiKey(string provider = "gemini")
    {
        string providerId = NormalizeProvider(provider);
        string path = CredentialFilePath(providerId);
        if (File.Exists(path))
        {
            try
            {
                byte[] protectedBytes = File.ReadAllBytes(path);
                byte[] entropy = Encoding.UTF8.GetBytes("Veltavex:" + providerId + ":v1");
                byte[] plain = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
                string key = Encoding.UTF8.GetString(plain).Trim();
                if (!string.IsNullOrEmpty(key))
                    return key;
            }
            catch { }
        }
        // Fall back to the shared secrets file.
        return ReadStudioDpapiSecret(providerId);
    }

    /// <summary>
    /// Session beats environment, which beats the encrypted files. Returns null when no source
    /// yields a key.
    /// </summary>
    public static string GetApiKey(string provider = "gemini")
    {
        string session = GetSessionApiKey(provider);
        if (!string.IsNullOrWhiteSpace(session))
            return session;
        string env = GetEnvApiKey(provider);
        if (!string.IsNullOrWhiteSpace(env))
            return env;
        return GetSavedApiKey(provider);
    }

    /// <summary>
    /// Checks the same sources in the same order as GetApiKey. Reaching "dpapi" decrypts the saved
    /// key on every call.
    /// </summary>
    public static string GetCredentialSource(string provider = "gemini")
    {
        string providerId = NormalizeProvider(provider);
        if (!string.IsNullOrEmpty(GetSessionApiKey(providerId)))
            return "session";
        if (!string.IsNullOrEmpty(GetEnvApiKey(providerId)))
            return "environment";
        if (!string.IsNullOrEmpty(GetSavedApiKey(providerId)))
            return "dpapi";
        return "none";
    }

    /// <summary>
    /// The variable name is rebuilt with GetEnvApiKey's rule, so the message names the variable
    /// actually read.
    /// </summary>
    public static string CredentialSourceText(string provider = "gemini")
    {
        string providerId = NormalizeProvider(provider);
        string source = GetCredentialSource(providerId);
        if (source == "session")
            return "Key source: current Revit session memory.";
        if (source == "environment")
        {
            string envName = EnvNames.TryGetValue(providerId, out string mapped) ? mapped : providerId.ToUpperInvariant() + "_API_KEY";
            return "Key source: " + envName + " environment variable.";
        }
        if (source == "dpapi")
            return "Key source: Windows user-encrypted local store (DPAPI).";
        return "Key source: not configured.";
    }

    /// <summary>
    /// Delete failures are ignored. The environment variable is untouched, so GetApiKey can still
    /// return a key afterwards.
    /// </summary>
    public static void ClearApiKey(string provider = "gemini")
    {
        string providerId = NormalizeProvider(provider);
        ClearSessionApiKey(providerId);
        string path = CredentialFilePath(providerId);
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
        RemoveStudioDpapiSecret(providerId);
    }

    /// <summary>
    /// persistLocal wins over rememberInSession: the key is saved and the session entry cleared, so
    /// lookups reach the saved key unless an environment variable is set. With neither flag, the
    /// session entry is cleared and nothing is stored. An invalid key throws before any change.
    /// </summary>
    public static string ReplaceApiKey(string apiKey, bool rememberInSession = false, bool persistLocal = false, string provider = "gemini")
    {
        string providerId = NormalizeProvider(provider);
        string key = ValidateApiKey(apiKey);
        if (persistLocal)
        {
            SaveApiKey(key, providerId);
            ClearSessionApiKey(providerId);
        }
        else if (rememberInSession)
        {
            SetSessionApiKey(key, providerId);
        }
        else
        {
            ClearSessionApiKey(providerId);
        }
        return key;
    }

}
