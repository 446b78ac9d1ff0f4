using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Veltavex.UI
{
    /// <summary>
    /// JSON in and out of the hub page (DataContract names are the page's keys) and the hub page
    /// itself, written from the embedded StudioHub.html with the state, catalogue and decks filled in.
    /// </summary>
    public static class StudioHtml
    {
        private static readonly DataContractJsonSerializerSettings Settings =
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };

        public static string SerializeJson(object value)
        {
            if (value == null)
            {
                return "null";
            }

            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(value.GetType(), Settings).WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>Returns null for a message that is not a command object.</summary>
        public static StudioWebCommand DeserializeCommand(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                {
                    return new DataContractJsonSerializer(typeof(StudioWebCommand), Settings).ReadObject(ms) as StudioWebCommand;
                }
            }
            catch
            {
                return null;
            }
        }

        public static string BuildStudioHtml(string bootJson)
        {
            string page;
            using (var stream = typeof(StudioHtml).Assembly.GetManifestResourceStream("Veltavex.UI.StudioHub.html"))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                page = reader.ReadToEnd();
            }

            return page
                .Replace("/*FONT_CSS*/", BrandAssets.GetFontFaceCss())
                .Replace("/*DECK_CSS*/", StudioToolDecks.GetDeckCss())
                .Replace("{{LOGO}}", BrandAssets.GetLogoDataUri())
                .Replace("/*BOOT_JSON*/null", bootJson)
                .Replace("/*CATALOG_JSON*/null", MasterToolGuide.GetCatalogJson())
                .Replace("/*DECK_JS*/", StudioToolDecks.GetDeckJs());
        }

        /// <summary>One file per user, rewritten on each window start.</summary>
        public static string WriteStudioHtmlFile(string bootJson)
        {
            var folder = Path.Combine(Path.GetTempPath(), "Veltavex");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "VeltavexStudioHub.html");
            File.WriteAllText(path, BuildStudioHtml(bootJson), new UTF8Encoding(false));
            return path;
        }
    }
}
