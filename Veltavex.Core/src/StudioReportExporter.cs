/*
 * Writes one tool run's result rows as a semicolon-separated CSV and a styled HTML page into a
 * "Veltavex Studio Reports" folder under the user's personal documents folder, then stores both
 * file paths back on the report. Both files share one base name built from the sanitized tool id
 * and a local timestamp. The CSV is written and its path recorded before the HTML is built, so if
 * the HTML step throws, only the CSV path is set. The HTML header also reads the current session
 * and machine code from AccessControl.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace Veltavex.Core
{
    /// <summary>
    /// Yerel CSV + HTML rapor dosyaları (Documents\Veltavex Studio Reports).
    /// </summary>
    public static class StudioReportExporter
    {
        /// <summary>
        /// SecurityElement.Escape turns &amp;, &lt;, &gt;, " and ' into entities; a null input is
        /// treated as empty.
        /// </summary>
        private static string EscHtml(string s) => SecurityElement.Escape(s ?? string.Empty) ?? string.Empty;

        /// <summary>
        /// Always returns a double-quoted field with inner quotes doubled. A value whose first
        /// non-space character is =, +, - or @ gets a leading apostrophe so spreadsheets read it as
        /// text. For example, -5 becomes "'-5", and a negative element id is prefixed the same way.
        /// </summary>
        private static string EscCsv(string value)
        {
            if (value == null) value = string.Empty;
            var trimmed = value.TrimStart();
            if (trimmed.StartsWith("=") || trimmed.StartsWith("+") || trimmed.StartsWith("-") || trimmed.StartsWith("@"))
                value = "'" + value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        public static void SaveReportFiles(ToolExecutionReport report, string modelName)
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "Veltavex Studio Reports");
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(folder);

            // The stamp has one-second resolution, so two runs of the same tool within one second
            // produce the same names, and the later files overwrite the earlier ones.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            // Each run of invalid file-name characters becomes an underscore, for example "a/b"
            // becomes "a_b". A null tool id falls back to "report".
            string safe = string.Join("_", (report.toolId ?? "report").Split(Path.GetInvalidFileNameChars()));

            string csvPath = Path.Combine(folder, $"{safe}_{stamp}.csv");
            // The header uses the same ';' separator as the rows joined below, with seven columns
            // in row-field order.
            var csv = new List<string>
            {
                "ElementId;Kod;Ad / Başlık;Kategori / Kat;Ölçüm / Değer;Durum;Detay"
            };
            foreach (var row in report.rows)
            {
                csv.Add(string.Join(";",
                    EscCsv(row.elementId.ToString(CultureInfo.InvariantCulture)),
                    EscCsv(row.code),
                    EscCsv(row.name),
                    EscCsv(row.category),
                    EscCsv(row.metric),
                    EscCsv(row.status),
                    EscCsv(row.detail)));
            }
            // UTF8Encoding(true) writes a byte-order mark ahead of the text.
            File.WriteAllLines(csvPath, csv, new UTF8Encoding(true));
            report.csvReportPath = csvPath;

            string htmlPath = Path.Combine(folder, $"{safe}_{stamp}.html");
            var rowsHtml = new StringBuilder();
            foreach (var row in report.rows)
            {
                // Matching is exact and case-sensitive, so any other status, such as "pass" or
                // "INFO", gets the blue fallback chip and text colour.
                string bgChip =
                    row.status == "PASS" ? "#ECFDF5" :
                    row.status == "WARN" ? "#FEF3C7" :
                    row.status == "FAIL" ? "#FEE2E2" : "#EFF6FF";
                string tx =
                    row.status == "PASS" ? "#059669" :
                    row.status == "WARN" ? "#D97706" :
                    row.status == "FAIL" ? "#DC2626" : "#1D4ED8";
                // Ids of zero or below show as a dash. Every text cell goes through EscHtml, which
                // is why rowsHtml is inserted into the page without further escaping.
                rowsHtml.AppendLine($"<tr><td><code>{(row.elementId > 0 ? row.elementId.ToString() : "—")}</code></td><td><strong>{EscHtml(row.code)}</strong></td><td>{EscHtml(row.name)}</td><td>{EscHtml(row.category)}</td><td><strong>{EscHtml(row.metric)}</strong></td><td><span style='background:{bgChip};color:{tx};padding:3px 9px;border-radius:99px;font-weight:700;font-size:11px;'>{EscHtml(row.status)}</span></td><td>{EscHtml(row.detail)}</td></tr>");
            }

            // Only the session's Email is used. When it is blank, the identity label is shown
            // instead.
            FirebaseSessionInfo session = AccessControl.GetSession();
            // The CSS braces are doubled because this is an interpolated verbatim string.
            string html = $@"<!doctype html>
<html lang=""tr""><head><meta charset=""utf-8""><title>{EscHtml(report.toolTitle)} — {EscHtml(modelName)}</title>
<style>
body{{font:13px/1.5 'Segoe UI',Inter,Arial,sans-serif;color:#0F172A;background:#F4F6FA;margin:0;padding:28px}}
.sheet{{max-width:1180px;margin:0 auto;background:#FFF;border:1px solid #DCE3ED;border-radius:12px;overflow:hidden;box-shadow:0 4px 16px rgba(15,23,42,.06)}}
.hdr{{background:linear-gradient(135deg,#101E34 0%,#1763AB 100%);color:#FFF;padding:22px 28px;display:flex;justify-content:space-between;align-items:center}}
.hdr h1{{margin:0;font-size:20px;letter-spacing:.3px}}
.meta{{display:grid;grid-template-columns:repeat(4,1fr);gap:12px;padding:16px 28px;background:#EDF1F8;border-bottom:1px solid #DCE3ED}}
.meta div b{{display:block;font-size:11px;color:#475569;text-transform:uppercase}}
.meta div span{{font-size:14px;font-weight:700;color:#101E34}}
table{{width:100%;border-collapse:collapse;font-size:12.5px}}
th{{background:#101E34;color:#FFF;text-align:left;padding:10px 12px;font-size:11px;text-transform:uppercase}}
td{{padding:9px 12px;border-bottom:1px solid #E2E8F0}}
tr:nth-child(even){{background:#F8FAFC}}
</style></head><body>
<div class=""sheet"">
  <div class=""hdr"">
    <div><h1>SOLVE VELTAVEX • {EscHtml(report.toolTitle.ToUpperInvariant())}</h1><div>{EscHtml(report.summary)}</div></div>
    <div style=""text-align:right;font-size:12px"">Tarih: <strong>{EscHtml(report.executedAt)}</strong><br>Cihaz: <strong>{EscHtml(AccessControl.GetMachineCode())}</strong></div>
  </div>
  <div class=""meta"">
    <div><b>Proje / Model</b><span>{EscHtml(modelName)}</span></div>
    <div><b>Kullanıcı</b><span>{EscHtml(string.IsNullOrWhiteSpace(session.Email) ? AccessControl.GetIdentityLabel() : session.Email)}</span></div>
    <div><b>Başarılı / Uyarı / Hata</b><span>{report.passCount} PASS · {report.warnCount} WARN · {report.failCount} FAIL</span></div>
    <div><b>Toplam Kayıt</b><span>{report.rows.Count} Satır</span></div>
  </div>
  <div style=""padding:20px 28px"">
    <table><thead><tr><th>Eleman ID</th><th>Kod</th><th>Ad / Başlık</th><th>Kategori / Kat</th><th>Ölçüm / Değer</th><th>Durum</th><th>Açıklama</th></tr></thead>
    <tbody>{rowsHtml}</tbody></table>
  </div>
</div></body></html>";

            // This file is written without a BOM, and the page declares its charset in the meta
            // tag instead.
            File.WriteAllText(htmlPath, html, new UTF8Encoding(false));
            report.htmlReportPath = htmlPath;
        }
    }
}
