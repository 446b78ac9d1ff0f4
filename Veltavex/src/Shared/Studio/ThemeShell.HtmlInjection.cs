/*
 * Rewrites page HTML as plain strings, using regular expressions to locate insertion points rather
 * than parsing the document. InjectToolIconBadgeIfMissing puts a tool icon badge after the first
 * anchor found in a fixed priority order, or returns the page unchanged. InsertStudioDeckMarkup
 * wraps a deck block in a tagged card and places it after the body tag or after the first
 * header-like block. FindClosingTagEnd gives both the end of a block by counting nested tags of
 * one name, and GetUiPreferencesPath resolves the settings file location.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Veltavex.Shared.Core;

namespace Veltavex.Shared.Studio
{
    public static partial class ThemeShell
    {
        /// <summary>
        /// Returns html untouched when it is null or empty, already carries a badge marker, or the
        /// key normalizes to empty.
        /// </summary>
        private static string InjectToolIconBadgeIfMissing(string html, string toolKey)
        {
            if (string.IsNullOrEmpty(html)) return html;

            if (html.IndexOf("prm-tool-icon-badge", StringComparison.OrdinalIgnoreCase) >= 0 ||
                html.IndexOf("data-prm-tool-icon", StringComparison.OrdinalIgnoreCase) >= 0)
                return html;

            var normalized = NormalizeToolCatalogId(toolKey);
            if (string.IsNullOrEmpty(normalized)) return html;

            // badgeSmall goes into deck titles and the body strip, and badgeMedium into the other
            // anchors.
            string badgeSmall = RenderToolIconBadgeHtml(normalized, 26);
            string badgeMedium = RenderToolIconBadgeHtml(normalized, 28);

            // 1) Deck header title span/div
            var deckTitle = System.Text.RegularExpressions.Regex.Match(
                html,
                @"<(?:span|div|h[1-3])\b[^>]*class\s*=\s*['""][^'""]*\b(?:prm-deck-title|prm-deck-header|prm-deck-head)\b[^'""]*['""][^>]*>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Each anchor inserts right after its opening tag, so the badge becomes the first
            // child: for example, <span class='x prm-deck-title'>Pipes becomes <span class='x
            // prm-deck-title'>[badge]Pipes. Because \b treats a hyphen as a boundary, classes such
            // as prm-deck-title-wide also match.
            if (deckTitle.Success)
            {
                int insert = deckTitle.Index + deckTitle.Length;
                return html.Substring(0, insert) + badgeSmall + html.Substring(insert);
            }

            // 2) Header left/Start block
            var headerLeft = System.Text.RegularExpressions.Regex.Match(
                html,
                @"<div\b[^>]*class\s*=\s*['""][^'""]*\b(?:header-brand-left|prm-studio-left)\b[^'""]*['""][^>]*>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (headerLeft.Success)
            {
                int insert = headerLeft.Index + headerLeft.Length;
                return html.Substring(0, insert) + badgeMedium + html.Substring(insert);
            }

            // 3) First <h1> fallback
            var firstH1 = System.Text.RegularExpressions.Regex.Match(
                html,
                @"<h1\b[^>]*>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (firstH1.Success)
            {
                int insert = firstH1.Index + firstH1.Length;
                return html.Substring(0, insert) + badgeMedium + html.Substring(insert);
            }

            // 4) First hero/topbar/studio header fallback
            var heroStart = System.Text.RegularExpressions.Regex.Match(
                html,
                @"<(?:div|header)\b[^>]*class\s*=\s*['""][^'""]*\b(?:prm-studio-bar|hero|topbar|header)\b[^'""]*['""][^>]*>|<header\b[^>]*>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Matches a div or header whose class holds hero, topbar, header or prm-studio-bar as
            // a hyphen-bounded word, or any bare header tag, whichever comes first in the
            // document.
            if (heroStart.Success)
            {
                int insert = heroStart.Index + heroStart.Length;
                return html.Substring(0, insert) + badgeMedium + html.Substring(insert);
            }

            // 5) Body-level strip fallback
            var bodyStart = System.Text.RegularExpressions.Regex.Match(
                html,
                @"<body\b[^>]*>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (bodyStart.Success)
            {
                int insert = bodyStart.Index + bodyStart.Length;
                // Only a body tag is left, so a new strip carries the badge and the escaped tool
                // key as a visible label.
                string strip = "<div class='prm-studio-bar prm-tool-strip'><div class='prm-studio-left'>" + badgeSmall + "<span style='font-weight:700;font-size:13px;'>" + Veltavex.Shared.Core.TurkishText.HtmlAttrEscape(normalized) + "</span></div></div>";
                return html.Substring(0, insert) + strip + html.Substring(insert);
            }

            // No anchor matched, so the page comes back unchanged.
            return html;
        }
        /// <summary>
        /// Flags computed from deckBlock decide placement and are recorded on the wrapper as
        /// data-has-hero and data-has-kpi.
        /// </summary>
        private static string InsertStudioDeckMarkup(string html, string toolKey, string deckBlock)
        {
            bool hasHeroMarkup = System.Text.RegularExpressions.Regex.IsMatch(
                deckBlock,
                @"<(?:header|div|section)\b[^>]*class\s*=\s*(?:'[^']*\b(?:[a-z0-9_-]*hero|studio-header)\b[^']*'|""[^""]*\b(?:[a-z0-9_-]*hero|studio-header)\b[^""]*"")",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Matches div or section classes ending in kpi, kpi-grid, kpi-strip or kpi-row, with
            // any prefix such as summary-kpi.
            bool hasKpiMarkupInBlock = System.Text.RegularExpressions.Regex.IsMatch(
                deckBlock,
                @"<(?:div|section)\b[^>]*class\s*=\s*(?:'[^']*\b[a-z0-9_-]*kpi(?:-grid|-strip|-row)?\b[^']*'|""[^""]*\b[a-z0-9_-]*kpi(?:-grid|-strip|-row)?\b[^""]*"")",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            string card =
                "<div id='prmToolSpecificStudioDeck' " +
                "data-prm-tool='" + Veltavex.Shared.Core.TurkishText.HtmlAttrEscape(toolKey ?? string.Empty) + "' " +
                "data-has-hero='" + (hasHeroMarkup ? "1" : "0") + "' " +
                "data-has-kpi='" + (hasKpiMarkupInBlock ? "1" : "0") + "'>" +
                deckBlock +
                "</div>";

            var bodyStart = System.Text.RegularExpressions.Regex.Match(
                html,
                @"<body\b[^>]*>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Without a body tag the card is simply prepended.
            if (!bodyStart.Success)
                return card + html;

            int insert = bodyStart.Index + bodyStart.Length;

            // Hero markup hazırsa body'nin EN BAŞINA koy.
            if (hasHeroMarkup)
            {
                return html.Substring(0, insert) + card + html.Substring(insert);
            }

            // Template kendi hero'sunu koymadıysa kartı ilk header/hero bloğunun hemen arkasına yerleştir.
            int windowLen = Math.Min(6000, Math.Max(0, html.Length - insert));
            // Only the first 6000 characters after the body tag are searched for anchors: a
            // 10000-character page whose body tag ends at 200 gives min(6000, 9800) = 6000.
            // Closing tags are looked up in the full html, so a block may end beyond the window.
            if (windowLen > 0)
            {
                string win = html.Substring(insert, windowLen);

                var header0 = System.Text.RegularExpressions.Regex.Match(win, @"<header\b[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (header0.Success)
                {
                    // The card goes after the matching </header>; a result of -1 skips this
                    // anchor.
                    int end0 = FindClosingTagEnd(html, insert + header0.Index, "header");
                    if (end0 > 0)
                        return html.Substring(0, end0) + card + html.Substring(end0);
                }

                // Here a class token must be separated by whitespace, so header-row does not count
                // as header, while page-hero matches the hero suffix.
                var heroLike = System.Text.RegularExpressions.Regex.Match(
                    win,
                    @"<div\b[^>]*class\s*=\s*(?:'(?:[^']*\s)?(?:[a-z0-9_-]*hero|hdr|header|topbar)(?:\s[^']*)?'|""(?:[^""]*\s)?(?:[a-z0-9_-]*hero|hdr|header|topbar)(?:\s[^""]*)?"")[^>]*>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (heroLike.Success)
                {
                    int end1 = FindClosingTagEnd(html, insert + heroLike.Index, "div");
                    if (end1 > 0)
                        return html.Substring(0, end1) + card + html.Substring(end1);
                }

                // Overview gibi sayfalarda hero, body sonrasi tam konumda <div class="prm-exec-header-card fade-in"> icinde geliyor.
                var execHeroCandidates = System.Text.RegularExpressions.Regex.Matches(
                    win,
                    @"<div\b[^>]*class\s*=\s*(?:'[^']*\b(?:prm-exec-header-card|card)\b[^']*'|""[^""]*\b(?:prm-exec-header-card|card)\b[^""]*"")[^>]*>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Candidates are tried in order; the first whose block has header-row or an h1,
                // and no table or split-layout, gets the card after it.
                foreach (System.Text.RegularExpressions.Match hc in execHeroCandidates)
                {
                    int absStart = insert + hc.Index;
                    int absEnd = FindClosingTagEnd(html, absStart, "div");
                    // Skips candidates without a matching close, where FindClosingTagEnd returned
                    // -1.
                    if (absEnd <= absStart) continue;

                    string seg = html.Substring(absStart, absEnd - absStart);
                    bool hasHeroHints = seg.IndexOf("header-row", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        System.Text.RegularExpressions.Regex.IsMatch(seg, @"<h1\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    bool hasKpiHints = seg.IndexOf("<table", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        seg.IndexOf("split-layout", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (hasHeroHints && !hasKpiHints)
                    {
                        return html.Substring(0, absEnd) + card + html.Substring(absEnd);
                    }
                }
            }

            // Fallback: the card goes directly after the body tag.
            return html.Substring(0, insert) + card + html.Substring(insert);
        }

        /// <summary>
        /// Returns the index just past the closing tag that balances the opening tag at
        /// openTagStart, or -1 for bad input or no balance.
        /// </summary>
        private static int FindClosingTagEnd(string html, int openTagStart, string tagName)
        {
            if (string.IsNullOrEmpty(html) || openTagStart < 0 || openTagStart >= html.Length)
                return -1;

            // Matches opening or closing tags of that name; a quoted attribute value may contain
            // '>' without ending the match.
            string openTagPattern = @"<(/?)" + System.Text.RegularExpressions.Regex.Escape(tagName) + @"\b(?:[^""'>]|""[^""]*""|'[^']*')*>";
            var tagRegex = new System.Text.RegularExpressions.Regex(openTagPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            int depth = 0;
            // Scanning starts at openTagStart, so the first match is the opening tag itself, which
            // raises depth to 1.
            System.Text.RegularExpressions.MatchCollection ms = tagRegex.Matches(html, openTagStart);
            foreach (System.Text.RegularExpressions.Match m in ms)
            {
                string raw = m.Value;
                bool isClosing = m.Groups[1].Length > 0;
                if (isClosing)
                {
                    depth--;
                    // For example, <div><div></div></div> scanned from 0 takes depth to 1, 2, 1
                    // and 0, giving 22, the string length.
                    if (depth == 0)
                        return m.Index + m.Length;
                    continue;
                }

                // Self-closing tags ending in /> leave depth unchanged.
                if (!raw.EndsWith("/>", StringComparison.Ordinal))
                    depth++;
            }

            return -1;
        }

        // UI tercihleri dosyasinin yolu (klasor olusturma best-effort, sessiz).
        private static string GetUiPreferencesPath()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Falls back to the temp folder when no application data folder is reported.
            if (string.IsNullOrEmpty(root))
                root = System.IO.Path.GetTempPath();
            string dir = System.IO.Path.Combine(root, "Veltavex", "settings");
            // Directory errors are ignored, and the path is returned whether or not the folder
            // exists.
            try { System.IO.Directory.CreateDirectory(dir); } catch { }
            return System.IO.Path.Combine(dir, "ui_preferences.json");
        }
    }
}
