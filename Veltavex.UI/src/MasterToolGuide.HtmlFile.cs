using System;
using System.IO;
using System.Net;
using System.Text;

namespace Veltavex.UI
{
    /// <summary>
    /// Generates the self-contained Veltavex Studio Master Tool Guide
    /// as a single HTML file.
    /// </summary>
    public static partial class MasterToolGuide
    {
        /// <summary>
        /// Maps a capability key to its display label; any key not listed falls back to the key
        /// with underscores turned into spaces, so "batch_rename" shows as "batch rename".
        /// </summary>
        private static string FormatCapabilityLabel(string cap)
        {
            return cap switch
            {
                "live_selection" => "Canlı Seçim",
                "isolate_3d" => "3B İzolasyon",
                "auto_remediation" => "Oto-Onarım",
                "dry_run" => "Dry-Run Önizleme",
                "rollback_history" => "Rollback / Tarihçe",
                "command_bar" => "Command Bar",
                "dark_mode" => "Açık / Koyu Tema",
                "bilingual_tr_en" => "TR / EN",
                "open_view" => "Görünüme Git",
                "csv_export" => "CSV / Excel",
                "html_report" => "HTML Rapor",
                "printable_report" => "Yazdırılabilir Rapor",
                "bcf_export" => "BCF 2.1",
                "svg_export" => "SVG Dışa Aktarım",
                "family_authoring" => "Family (.rfa) Üretimi",
                "model_health" => "Sağlık Analizi",
                "transaction_write" => "Revit Yazma (Undo)",
                _ => cap.Replace("_", " ")
            };
        }

        /// <summary>
        /// Builds the guide HTML and writes it to a fixed file name, replacing any earlier copy,
        /// then returns that full path.
        /// </summary>
        public static string WriteStandaloneHtmlFile(string? modelName = null, string? revitVersion = null)
        {
            var reportDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Veltavex Studio Reports");
            // Creating the folder first is needed because File.WriteAllText does not create
            // missing folders; this call does nothing when the folder already exists.
            Directory.CreateDirectory(reportDir);
            var file = Path.Combine(reportDir, "Veltavex_Master_Tool_Guide.html");
            var html = BuildStandaloneHtml(modelName, revitVersion);
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(file, html, new UTF8Encoding(false));
            return file;
        }

        private static string EscHtml(string value) => WebUtility.HtmlEncode(value ?? "");
        /// <summary>
        /// Escapes backslashes before single quotes for a single-quoted JavaScript string, so the
        /// quote's added backslash is not doubled, then HTML-encodes it for the attribute: it's
        /// becomes it\'s, then it\&amp;#39;s.
        /// </summary>
        private static string EscJsAttr(string value) => WebUtility.HtmlEncode((value ?? "").Replace("\\", "\\\\").Replace("'", "\\'"));
    }
}
