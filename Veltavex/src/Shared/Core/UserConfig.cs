using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Veltavex.Shared.Core;

/// <summary>
/// Per-user settings and files under %APPDATA%\Veltavex: one JSON file a config section in
/// "settings", and named sub-folders (exports, reports, presets, ...). Files are written
/// atomically through a temporary file beside the target.
/// </summary>
public static class UserConfig
{
    static string Root()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Without a roaming profile folder the temp folder is used, as for the UI preferences.
        if (string.IsNullOrEmpty(appData)) appData = Path.GetTempPath();
        return Path.Combine(appData, "Veltavex");
    }

    /// <summary>The user folder (or its named sub-folder), created when missing.</summary>
    public static string UserDirectory(string? subfolder = null)
    {
        string dir = string.IsNullOrEmpty(subfolder) ? Root() : Path.Combine(Root(), subfolder);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string UserFile(string subfolder, string fileName) => Path.Combine(UserDirectory(subfolder), fileName);

    /// <summary>The folder the add-in assembly was loaded from.</summary>
    public static string ExtensionRoot()
        => Path.GetDirectoryName(typeof(UserConfig).Assembly.Location) ?? AppContext.BaseDirectory;

    public static void AtomicWrite(string path, string text) => AtomicWriteBytes(path, new UTF8Encoding(false).GetBytes(text ?? string.Empty));

    public static void AtomicWriteBytes(string path, byte[] bytes)
    {
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, full, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    static string SectionPath(string section)
    {
        string safe = string.Concat((section ?? "default").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return UserFile("settings", safe + ".json");
    }

    /// <summary>The stored values of a section laid over a copy of the defaults; an unreadable file gives the defaults.</summary>
    public static Dictionary<string, object?> GetUserConfig(string section, IDictionary<string, object?>? defaults = null)
    {
        var result = defaults == null
            ? new Dictionary<string, object?>(StringComparer.Ordinal)
            : new Dictionary<string, object?>(defaults, StringComparer.Ordinal);
        try
        {
            string path = SectionPath(section);
            if (File.Exists(path) && Json.Parse(File.ReadAllText(path, Encoding.UTF8)) is Dictionary<string, object?> stored)
                foreach (var pair in stored) result[pair.Key] = pair.Value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or InvalidOperationException) { }
        return result;
    }

    public static void SaveUserConfig(string section, IDictionary<string, object?> values)
        => AtomicWrite(SectionPath(section), Json.Dumps(values, 2));

    public static Dictionary<string, object?> LoadSettings(string section) => GetUserConfig(section);

    public static void SaveSettings(string section, IDictionary<string, object?> values) => SaveUserConfig(section, values);

    public static ConfigManager GetSection(string section) => new ConfigManager(section, null);

    public static string GetUiLanguage(string defaultLang = "tr") => Studio.ThemeShell.GetUiLanguage(defaultLang);

    public static string NormalizeUiLanguage(string? lang, string defaultLang = "tr")
        => UiI18n.NormalizeLang(string.IsNullOrWhiteSpace(lang) ? defaultLang : lang);

    /// <summary>
    /// One section's values in memory: Get/Set work on the top level and are written by Save;
    /// GetSetting/SetSetting and GetUiState/SetUiState work on the "settings" and "ui_state"
    /// sub-objects and save at once.
    /// </summary>
    public sealed class ConfigManager
    {
        readonly string _name;
        readonly Dictionary<string, object?> _data;
        readonly HashSet<string> _copied = new HashSet<string>(StringComparer.Ordinal);

        public ConfigManager(string name, IDictionary<string, object?>? defaults)
        {
            _name = name;
            _data = GetUserConfig(name, defaults);
        }

        public object? Get(string key, object? defaultValue = null)
            => _data.TryGetValue(key, out var value) && value != null ? value : defaultValue;

        public string GetString(string key, string defaultValue = "")
        {
            object? value = Get(key);
            return value == null ? defaultValue : TurkishText.ToUnicode(value);
        }

        public bool GetBool(string key, bool defaultValue = false)
        {
            object? value = Get(key);
            return value == null ? defaultValue : PyText.Truthy(value);
        }

        public int GetInt(string key, int defaultValue = 0)
        {
            try { return Convert.ToInt32(Get(key, defaultValue), CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return defaultValue; }
        }

        public List<string> GetStringList(string key)
            => Get(key) is IEnumerable list and not string ? list.Cast<object?>().Where(x => x != null).Select(x => TurkishText.ToUnicode(x)).ToList() : new List<string>();

        public List<long> GetIntList(string key)
        {
            var result = new List<long>();
            if (Get(key) is IEnumerable list and not string)
                foreach (var item in list)
                    if (item != null && long.TryParse(TurkishText.ToUnicode(item), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n)) result.Add(n);
            return result;
        }

        public void Set(string key, object? value) => _data[key] = value;

        public void Update(IDictionary<string, object?> values)
        {
            foreach (var pair in values) _data[pair.Key] = pair.Value;
        }

        public void Save() => SaveUserConfig(_name, _data);

        public object? GetSetting(string key, object? defaultValue = null) => Nested("settings").TryGetValue(key, out var v) && v != null ? v : defaultValue;

        public void SetSetting(string key, object? value) { Nested("settings")[key] = value; Save(); }

        public object? GetUiState(string key, object? defaultValue = null) => Nested("ui_state").TryGetValue(key, out var v) && v != null ? v : defaultValue;

        public void SetUiState(string key, object? value) { Nested("ui_state")[key] = value; Save(); }

        /// <summary>The named sub-object, copied on first use so the caller's defaults are never changed.</summary>
        Dictionary<string, object?> Nested(string name)
        {
            if (_data.TryGetValue(name, out var value) && value is Dictionary<string, object?> map && _copied.Contains(name)) return map;
            _copied.Add(name);
            var copy = value is IDictionary<string, object?> other
                ? new Dictionary<string, object?>(other, StringComparer.Ordinal)
                : new Dictionary<string, object?>(StringComparer.Ordinal);
            _data[name] = copy;
            return copy;
        }
    }
}
