/*
 * Writes a two-row tool report to CSV and HTML files, then checks the encoding, escaping and
 * status badges in each. Row one holds quotes, a semicolon, a leading = and a leading -. Row two
 * has element id 0 and an HTML tag, and the project name contains an ampersand.
 */
using System.Text;
using Veltavex.Core;

namespace Veltavex.Tests;

public class CoreReportExporterTests : IClassFixture<CoreLicenseServerFixture>
{
    public CoreReportExporterTests(CoreLicenseServerFixture server) { }

    [Fact]
    public void Csv_and_html_are_written_from_the_report_with_cells_escaped()
    {
        var report = new ToolExecutionReport
        {
            toolId = "solve/report_test", toolTitle = "Duvar <Metraj>", summary = "2 kayıt", passCount = 1, warnCount = 1, executedAt = "2026-12-13 12:00",
            rows =
            {
                new ToolResultRow { elementId = 42, code = "=SUM(A1)", name = "Duvar \"A\"", category = "Kat 1", metric = "-5", status = "PASS", detail = "a;b" },
                new ToolResultRow { elementId = 0, code = "W2", name = "<script>", status = "WARN" }
            }
        };
        // SaveReportFiles fills csvReportPath and htmlReportPath on the report it is given.
        StudioReportExporter.SaveReportFiles(report, "Model & Co");
        try
        {
            // The file name starts with the tool id, its slash turned into an underscore, followed
            // by an underscore.
            Assert.StartsWith("solve_report_test_", Path.GetFileName(report.csvReportPath));
            // The CSV starts with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(report.csvReportPath).Take(3));
            var lines = File.ReadAllLines(report.csvReportPath, Encoding.UTF8);
            Assert.Equal(3, lines.Length);
            // Every cell is quoted and separated by semicolons, and inner quotes are doubled.
            // Cells beginning with = or - gain a leading apostrophe, and the semicolon inside a
            // quoted cell stays as text.
            Assert.Equal("\"42\";\"'=SUM(A1)\";\"Duvar \"\"A\"\"\";\"Kat 1\";\"'-5\";\"PASS\";\"a;b\"", lines[1]);
            Assert.StartsWith("\"0\";\"W2\";\"<script>\"", lines[2]);

            var html = File.ReadAllText(report.htmlReportPath);
            Assert.DoesNotContain("<script>", html);
            Assert.Contains("<td>&lt;script&gt;</td>", html);
            Assert.Contains("DUVAR &lt;METRAJ&gt;", html);
            // Element id 0 is shown as a dash and a nonzero id as itself. The title appears
            // upper-cased and escaped.
            Assert.Contains("<code>—</code>", html);
            Assert.Contains("<code>42</code>", html);
            // Green badge styling for PASS and amber for WARN.
            Assert.Contains("background:#ECFDF5;color:#059669", html);
            Assert.Contains("background:#FEF3C7;color:#D97706", html);
            Assert.Contains("<span>Model &amp; Co</span>", html);
            Assert.Contains(AccessControl.GetIdentityLabel(), html);
            Assert.Contains(AccessControl.GetMachineCode(), html);
        }
        finally
        {
            // Deletes both files even when an assertion above fails.
            File.Delete(report.csvReportPath);
            File.Delete(report.htmlReportPath);
        }
    }
}
