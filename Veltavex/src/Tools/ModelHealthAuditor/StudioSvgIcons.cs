/*
 * Turns named icons into inline 24-by-24 SVG line drawings, and swaps emoji in HTML for those
 * icons. Paths holds each name's drawing, Emoji maps the recognised emoji to names, and
 * ReplaceEmojisWithSvg finds emoji with EmojiPattern and renders each one through Icon.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Veltavex.Tools.ModelHealthAuditor
{
    /// <summary>
    /// Inline stroke icons for the studio pages, so they render the same without an emoji font.
    /// </summary>
    public static class StudioSvgIcons
    {
        /// <summary>
        /// Inner SVG markup drawn in a 24-by-24 view box with stroke-only styling from Icon. Keys
        /// are the names Icon accepts, and they match case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, string> Paths = new Dictionary<string, string>
        {
            ["alert"] = "<path d='M12 3 2 20h20L12 3Z'/><path d='M12 9v5'/><circle cx='12' cy='17' r='.8'/>",
            ["bolt"] = "<path d='M13 2 4 14h7l-1 8 9-12h-7l1-8Z'/>",
            ["book"] = "<path d='M4 4h7a3 3 0 0 1 3 3v13a2 2 0 0 0-2-2H4V4Z'/><path d='M20 4h-4a2 2 0 0 0-2 2v14'/>",
            ["box"] = "<path d='m12 2 8 4.5v11L12 22l-8-4.5v-11L12 2Z'/><path d='M12 22V11'/><path d='m20 6.5-8 4.5-8-4.5'/>",
            ["chart"] = "<path d='M4 20V10'/><path d='M10 20V4'/><path d='M16 20v-7'/><path d='M2 20h20'/>",
            ["cpu"] = "<rect x='6' y='6' width='12' height='12'/><path d='M9 2v4M15 2v4M9 18v4M15 18v4M2 9h4M2 15h4M18 9h4M18 15h4'/>",
            ["download"] = "<path d='M12 3v12'/><path d='m7 10 5 5 5-5'/><path d='M4 21h16'/>",
            ["eye"] = "<path d='M2 12s3.5-7 10-7 10 7 10 7-3.5 7-10 7-10-7-10-7Z'/><circle cx='12' cy='12' r='3'/>",
            ["flask"] = "<path d='M9 2h6'/><path d='M10 2v6L4 20h16L14 8V2'/>",
            ["key"] = "<circle cx='8' cy='15' r='4'/><path d='m11 12 9-9'/><path d='m17 6 3 3'/>",
            ["layers"] = "<path d='m12 2 9 4.5-9 4.5L3 6.5 12 2Z'/><path d='m3 12 9 4.5 9-4.5'/><path d='m3 17.5 9 4.5 9-4.5'/>",
            ["play"] = "<polygon points='6 4 20 12 6 20 6 4'/>",
            ["printer"] = "<path d='M6 9V2h12v7'/><rect x='2' y='9' width='20' height='8'/><rect x='6' y='14' width='12' height='8'/>",
            ["refresh"] = "<path d='M20 11a8 8 0 0 0-14-4'/><path d='M4 5v4h4'/><path d='M4 13a8 8 0 0 0 14 4'/><path d='M20 19v-4h-4'/>",
            ["search"] = "<circle cx='11' cy='11' r='7'/><path d='m20 20-3.5-3.5'/>",
            ["shield"] = "<path d='M12 2 4 5v6c0 5.5 3.4 10 8 11 4.6-1 8-5.5 8-11V5l-8-3Z'/><path d='m9 12 2 2 4-4'/>",
            ["spark"] = "<path d='M12 2v6M12 16v6M2 12h6M16 12h6'/>",
            ["target"] = "<circle cx='12' cy='12' r='8'/><circle cx='12' cy='12' r='3'/>",
            ["window"] = "<rect x='3' y='4' width='18' height='16'/><path d='M3 9h18'/>",
            ["wrench"] = "<path d='M14 6a4 4 0 0 0 5 5l-9 9-4-4 9-9a4 4 0 0 0-1-1Z'/>",
        };

        /// <summary>Emoji the pages use, by the icon that stands in for them; others become "spark".</summary>
        private static readonly Dictionary<string, string> Emoji = new Dictionary<string, string> { ["⚡"] = "bolt", ["🔍"] = "search" };
        /// <summary>
        /// Matches a surrogate pair whose high half lies in U+D83C to U+DBFF, which covers
        /// characters from U+1F000 upward, or a single symbol in U+2600 to U+27BF or U+2B00 to
        /// U+2BFF. An optional U+FE0F variation selector is included in the match, so it is removed
        /// along with the emoji.
        /// </summary>
        private static readonly Regex EmojiPattern = new Regex(@"(?:[\uD83C-\uDBFF][\uDC00-\uDFFF]|[\u2600-\u27BF\u2B00-\u2BFF])\uFE0F?", RegexOptions.Compiled);

        /// <summary>An unknown name draws a plain circle.</summary>
        public static string Icon(string name, string color = "currentColor", int size = 14)
            => $"<svg width='{size}' height='{size}' viewBox='0 0 24 24' fill='none' stroke='{color}' stroke-width='2' stroke-linecap='round' stroke-linejoin='round' style='vertical-align:-2px;flex-shrink:0;' aria-hidden='true'>"
               + (Paths.TryGetValue(name ?? "", out var path) ? path : "<circle cx='12' cy='12' r='8'/>") + "</svg>";

        /// <summary>
        /// Null comes back as null. The variation selector is trimmed before lookup, so the bolt
        /// emoji with or without U+FE0F becomes "bolt". Icons keep the default size and
        /// currentColor, so each takes the colour of its surrounding text; for example, the
        /// magnifier emoji followed by " Find" becomes the search SVG followed by " Find".
        /// </summary>
        public static string ReplaceEmojisWithSvg(string html)
            => html == null ? html : EmojiPattern.Replace(html, m => Icon(Emoji.TryGetValue(m.Value.TrimEnd('\uFE0F'), out var name) ? name : "spark"));
    }
}
