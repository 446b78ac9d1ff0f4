/*
 * Finds, saves and removes the Gemini API key for the current Windows user. A non-blank
 * GEMINI_API_KEY environment variable takes precedence. Otherwise the key comes from a file under
 * the roaming application-data folder, encrypted with DPAPI in CurrentUser scope.
 * GetCredentialSource and GetApiKey check the two sources in the same order, while ReplaceApiKey
 * and ClearApiKey touch only the file.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Veltavex.Tools.Annotation
{
    /// <summary>
    /// Resolution and storage of the Gemini API key.
    /// </summary>
    public static class GeminiCredentials
    {
        public const string EnvVarName = "GEMINI_API_KEY";

        public static string GetCredentialFilePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // When no application-data folder is reported, the file goes under the temp folder
            // instead.
            if (string.IsNullOrWhiteSpace(appData))
                appData = Path.GetTempPath();
            return Path.Combine(appData, "Veltavex", "credentials", "gemini.dpapi");
        }

        /// <summary>`environment` | `dpapi` | `none`.</summary>
        public static string GetCredentialSource()
        {
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(EnvVarName)))
                return "environment";

            string file = GetCredentialFilePath();
            if (File.Exists(file))
            {
                // The file is decrypted, not just checked for existence, so an empty or
                // undecryptable file reports "none".
                string key = ReadProtectedKey(file);
                if (!string.IsNullOrWhiteSpace(key))
                    return "dpapi";
            }
            return "none";
        }

        public static string CredentialSourceText()
        {
            string src = GetCredentialSource();
            if (src == "environment")
                return "API key active from GEMINI_API_KEY environment variable.";
            if (src == "dpapi")
                return "API key stored locally with Windows DPAPI encryption.";
            return "No Gemini API key configured.";
        }

        public static string? GetApiKey()
        {
            string? envKey = Environment.GetEnvironmentVariable(EnvVarName);
            if (!string.IsNullOrWhiteSpace(envKey))
                return envKey.Trim();
            return ReadProtectedKey(GetCredentialFilePath());
        }

        /// <summary>Saves the key with DPAPI (CurrentUser). Returns (ok, message).</summary>
        public static (bool ok, string message) ReplaceApiKey(string rawKey)
        {
            string key = (rawKey ?? "").Trim();
            // Keys shorter than 12 characters after trimming are rejected before anything is
            // written.
            if (string.IsNullOrEmpty(key) || key.Length < 12)
                return (false, "Enter a valid Gemini API key before saving.");

            try
            {
                string path = GetCredentialFilePath();
                string? dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                byte[] plain = Encoding.UTF8.GetBytes(key);
                // With no extra entropy and CurrentUser scope, only the same Windows user account
                // can decrypt the file. An existing file is overwritten, but a key set in the
                // environment still wins in GetApiKey.
                byte[] protectedData = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(path, protectedData);
                return (true, "Saved Gemini API key with Windows DPAPI protection.");
            }
            catch (Exception ex)
            {
                return (false, "Could not save API key: " + ex.Message);
            }
        }

        public static (bool ok, string message) ClearApiKey()
        {
            try
            {
                string path = GetCredentialFilePath();
                // Only the file is removed, so a key set in the environment stays active, and a
                // missing file still counts as success.
                if (File.Exists(path))
                    File.Delete(path);
                return (true, "Cleared saved DPAPI Gemini API key.");
            }
            catch (Exception ex)
            {
                return (false, "Could not clear API key: " + ex.Message);
            }
        }

        private static string? ReadProtectedKey(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return null;
                byte[] data = File.ReadAllBytes(path);
                if (data == null || data.Length == 0)
                    return null;

                // Any failure, such as a corrupt file or one written by another user, yields null
                // instead of an exception.
                byte[] plain = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                string key = Encoding.UTF8.GetString(plain).Trim();
                return string.IsNullOrEmpty(key) ? null : key;
            }
            catch
            {
                return null;
            }
        }
    }
}
