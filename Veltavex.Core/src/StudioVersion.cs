/*
 * Computes the displayed core version once, when Current is first initialised. The
 * informational-version attribute is tried first with any '+' metadata removed, then the
 * assembly's Major.Minor.Build, then the constant fallback.
 */
using System.Reflection;

namespace Veltavex.Core
{
    /// <summary>
    /// Studio görünür sürümü — kaynak: AssemblyInformationalVersion, yoksa assembly sürümü.
    /// </summary>
    public static class StudioVersion
    {
        /// <summary>Attribute okunamazsa kullanılacak son çare.</summary>
        public const string FallbackVersion = "2.4.1";

        /// <summary>Test edilebilirlik için internal.</summary>
        internal static string ResolveVersion(Assembly assembly)
        {
            try
            {
                string informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (!string.IsNullOrWhiteSpace(informational))
                {
                    // Drops build metadata, for example "2.5.0+abc123" becomes "2.5.0".
                    int cut = informational.IndexOf('+');
                    string trimmed = (cut >= 0 ? informational.Substring(0, cut) : informational).Trim();
                    if (trimmed.Length > 0) return trimmed;
                }

                var assemblyVersion = assembly.GetName().Version;
                // A version of 0.0.0 counts as unset and falls through to the constant.
                if (assemblyVersion != null && (assemblyVersion.Major > 0 || assemblyVersion.Minor > 0 || assemblyVersion.Build > 0))
                    return $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{System.Math.Max(0, assemblyVersion.Build)}";
            }
            catch { }
            return FallbackVersion;
        }

        /// <summary>Şu an çalışan çekirdek sürümü.</summary>
        public static string Current { get; } = ResolveVersion(typeof(StudioVersion).Assembly);
    }
}
