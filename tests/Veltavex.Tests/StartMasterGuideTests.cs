/*
 * Builds the standalone master guide HTML and matches each tool-card article with a regular
 * expression. It checks for exactly one card per catalogue tool, carrying the tier badge its
 * freeAfterTrial flag calls for, and for the project name passed in.
 */
using System.Text.RegularExpressions;
using Veltavex.Core;
using Veltavex.UI;

namespace Veltavex.Tests;

public class StartMasterGuideTests
{
    [Fact]
    public void Standalone_guide_has_one_card_per_catalogue_tool_with_its_trial_tier()
    {
        var html = MasterToolGuide.BuildStandaloneHtml("Konut Blok A", "2026");

        var cards = Regex.Matches(html, "<article class=\"tool-card\"[^>]*data-canonical=\"([^\"]+)\".*?</article>", RegexOptions.Singleline)
            .ToDictionary(m => m.Groups[1].Value, m => m.Value);
        var catalogue = StudioCatalog.GetAllTools();
        Assert.Equal(catalogue.Select(t => t.id).OrderBy(id => id), cards.Keys.OrderBy(id => id));
        foreach (var tool in catalogue)
        {
            Assert.Contains(tool.freeAfterTrial ? "tier-badge tier-free" : "tier-badge tier-pro", cards[tool.id]);
        }
        Assert.Contains("Konut Blok A", html);
    }
}
