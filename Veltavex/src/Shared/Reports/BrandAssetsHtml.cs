/*
 * Builds the Veltavex branding used in HTML reports: it finds logo and icon images, turns them
 * into base64 data URIs, and inserts a favicon link and a logo badge into finished report HTML.
 * Images are looked up in embedded assembly resources first, then in files under the extension
 * root, and finally in a built-in SVG. Each resulting URI is cached in a static field after the
 * first call. InjectVeltavexBrandingIntoHtml reads those URIs through the two Render methods and
 * places them by trying a fixed order of regex targets, using data attributes as markers so
 * repeated calls add nothing twice.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Shared.Reports
{
    /// <summary>
    /// Brand assets for Veltavex HTML reports.
    /// Report UIs inject the same mark as the ribbon (Frame-1-1.png) so exports match the app.
    /// </summary>
    public static class BrandAssetsHtml
    {
        // Last-resort fallback when no PNG can be found.
        public const string FallbackLogoSvg =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"380\" height=\"68\" viewBox=\"0 0 380 68\">" +
            "<path fill=\"#0018FF\" d=\"M22 4h38v40L42 62H25V49h12l10-10V17H26L13 30v32H1V25L22 4z\"/>" +
            "<text x=\"82\" y=\"47\" font-family=\"Segoe UI,Inter,Arial,sans-serif\" font-size=\"38\" font-weight=\"600\" fill=\"#1C1E21\">Veltavex</text>" +
            "</svg>";

        /// <summary>
        /// Square icon SVG, used by GetVeltavexIconDataUri only when the embedded icon, the
        /// BrandAssets URI and the icon file all yield nothing.
        /// </summary>
        public const string FallbackIconSvg =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"64\" height=\"64\" viewBox=\"0 0 64 64\">" +
            "<rect width=\"64\" height=\"64\" rx=\"10\" fill=\"#12309E\"/>" +
            "<path fill=\"#F1F5F9\" d=\"M25 14h25v26L38 52H28v-8h7l7-7V22H28l-8 8v22h-8V27l13-13z\"/>" +
            "</svg>";

        /// <summary>
        /// Null means not yet computed; once set, the same URI is returned for the life of the
        /// process, so a PNG added to disk later is not picked up.
        /// </summary>
        private static string _logoDataUriCache;
        private static string _iconDataUriCache;

        /// <summary>
        /// Resolves the logo lockup (Frame-1-1.png) from the extension folder.
        /// Returns the first candidate (Shared/Ui/Frame-1-1.png) when none exists.
        /// </summary>
        public static string GetVeltavexLogoPath()
        {
            // Every candidate path below is relative to this root, so the search order is fixed
            // and does not depend on the working directory.
            string root = UserConfig.ExtensionRoot();
            string[] candidates = new[]
            {
                Path.Combine(root, "Shared", "Ui", "Frame-1-1.png"),
                Path.Combine(root, "Frame-1-1.png"),
                Path.Combine(root, "lib", "Frame-1-1.png"),
                Path.Combine(
                    root,
                    "Solve Veltavex.tab",
                    "Manage.panel",
                    "Template Controller.pushbutton",
                    "logo.png"),
            };
            foreach (string path in candidates)
            {
                if (File.Exists(path)) return path;
            }
            // Returning a path that may not exist keeps the result non-null, and
            // EncodePngOrSvgFallback checks File.Exists before reading it.
            return candidates[0];
        }

        /// <summary>
        /// Resolves the icon PNG from the extension folder.
        /// Returns the first candidate when none exists.
        /// </summary>
        public static string GetVeltavexIconPath()
        {
            string root = UserConfig.ExtensionRoot();
            // Order matters: the pushbutton folder icon wins over Shared/Ui/icon.png when both
            // exist.
            string[] candidates = new[]
            {
                Path.Combine(
                    root,
                    "Solve Veltavex.tab",
                    "Resources.panel",
                    "About.pulldown",
                    "SolveVeltavex.urlbutton",
                    "icon.png"),
                Path.Combine(root, "Shared", "Ui", "icon.png"),
            };
            foreach (string path in candidates)
            {
                if (File.Exists(path)) return path;
            }
            return candidates[0];
        }

        /// <summary>
        /// Returns the bytes of the first resource that exists and is non-empty, or null; any
        /// exception on one name just moves on to the next.
        /// </summary>
        static byte[] TryLoadEmbeddedPng(params string[] resourceNames)
        {
            var asm = typeof(BrandAssetsHtml).Assembly;
            foreach (string name in resourceNames)
            {
                try
                {
                    using (var stream = asm.GetManifestResourceStream(name))
                    {
                        // A zero-length stream is treated like a missing one, so an empty resource
                        // cannot become an empty data URI.
                        if (stream != null && stream.Length > 0)
                        {
                            using (var ms = new MemoryStream())
                            {
                                stream.CopyTo(ms);
                                return ms.ToArray();
                            }
                        }
                    }
                }
                catch
                {
                    // try next
                }
            }
            // Also scan manifest for any resource matching the logical resource file name suffix.
            try
            {
                var names = asm.GetManifestResourceNames();
                foreach (string wanted in resourceNames)
                {
                    // Drops the default namespace prefix so a resource embedded under another root
                    // still matches; for example, "Veltavex.Shared.Frame-1-1.png" becomes the
                    // suffix "Frame-1-1.png", which also matches a name such as
                    // "Other.Assets.Frame-1-1.png".
                    string suffix = wanted.StartsWith("Veltavex.Shared.", StringComparison.Ordinal)
                        ? wanted.Substring("Veltavex.Shared.".Length)
                        : wanted;
                    // The outer loop runs over the wanted names, so an earlier wanted name beats
                    // any later one, and within a name the first manifest entry that matches and
                    // is non-empty wins.
                    foreach (string n in names)
                    {
                        if (!n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                        using (var stream = asm.GetManifestResourceStream(n))
                        {
                            if (stream == null || stream.Length == 0) continue;
                            using (var ms = new MemoryStream())
                            {
                                stream.CopyTo(ms);
                                return ms.ToArray();
                            }
                        }
                    }
                }
            }
            catch
            {
                // no-op
            }
            return null;
        }

        /// <summary>
        /// Picks the first usable source in a fixed order: embedded bytes, then the file on disk,
        /// then the SVG. The result is never null, because the SVG branch always produces a URI.
        /// </summary>
        static string EncodePngOrSvgFallback(byte[] embeddedBytes, string filePath, string fallbackSvg)
        {
            if (embeddedBytes != null && embeddedBytes.Length > 0)
            {
                return "data:image/png;base64," + Convert.ToBase64String(embeddedBytes);
            }
            // The file is read as raw bytes and labelled image/png without checking its content,
            // so these paths must point at PNG files.
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                try
                {
                    byte[] raw = File.ReadAllBytes(filePath);
                    // An empty or unreadable file falls through to the SVG instead of producing
                    // "data:image/png;base64," with no payload.
                    if (raw.Length > 0)
                    {
                        return "data:image/png;base64," + Convert.ToBase64String(raw);
                    }
                }
                catch
                {
                    // fall through
                }
            }
            // The SVG is UTF-8 encoded and base64 wrapped rather than inserted as text, so its
            // quotes cannot break the src or href attribute it is placed in.
            byte[] svgBytes = Encoding.UTF8.GetBytes(fallbackSvg);
            return "data:image/svg+xml;base64," + Convert.ToBase64String(svgBytes);
        }

        public static string GetVeltavexLogoDataUri()
        {
            if (_logoDataUriCache != null) return _logoDataUriCache;

            // Tries the namespaced resource name first and then the bare file name; both also feed
            // the suffix scan.
            byte[] embedded = TryLoadEmbeddedPng(
                "Veltavex.Shared.Frame-1-1.png",
                "Frame-1-1.png");

            string result = EncodePngOrSvgFallback(
                embedded,
                GetVeltavexLogoPath(),
                FallbackLogoSvg);

            _logoDataUriCache = result;
            return _logoDataUriCache;
        }

        /// <summary>
        /// Resolves the icon through three stages: the embedded icon normalized to 96, then the URI
        /// from Veltavex.UI.BrandAssets.GetIconDataUri, then the icon file or the SVG.
        /// </summary>
        public static string GetVeltavexIconDataUri()
        {
            if (_iconDataUriCache != null) return _iconDataUriCache;

            byte[] embedded = TryLoadEmbeddedPng(
                "Veltavex.Shared.icon.png");

            if (embedded != null && embedded.Length > 0)
            {
                byte[] norm = Veltavex.UI.BrandAssets.NormalizePngBytesToSquarePngBytes(embedded, 96);
                // An empty normalized result skips this stage and moves on to the later sources
                // instead of caching an empty PNG URI.
                if (norm.Length > 0)
                {
                    _iconDataUriCache = "data:image/png;base64," + Convert.ToBase64String(norm);
                    return _iconDataUriCache;
                }
            }

            var notion = Veltavex.UI.BrandAssets.GetIconDataUri();
            // An empty or null string from BrandAssets counts as missing, so the file and SVG path
            // still runs.
            _iconDataUriCache = !string.IsNullOrEmpty(notion)
                ? notion
                : EncodePngOrSvgFallback(null, GetVeltavexIconPath(), FallbackIconSvg);
            return _iconDataUriCache;
        }

        /// <summary>
        /// Only the first match is used when inserting, so the favicon goes before the first
        /// closing head tag.
        /// </summary>
        static readonly Regex HeadCloseRe =
            new Regex("</head>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Group 1 captures the whole opening tag, so a replacement can keep it unchanged and put
        /// the badge before or after it.
        /// </summary>
        static readonly Regex KickerRe = new Regex(
            "(<div\\b[^>]*class=[\"'][^\"']*brand-kicker[^\"']*[\"'][^>]*>)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        static readonly Regex TbBrandRe = new Regex(
            "(<div\\b[^>]*class=[\"'][^\"']*tb-brand[^\"']*[\"'][^>]*>)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches a div whose text starts with VELTAVEX directly followed by an h1, so the
        /// badge lands above the whole kicker and heading pair.
        /// </summary>
        static readonly Regex UpperKickerBeforeH1Re = new Regex(
            "(<div\\b[^>]*>\\s*VELTAVEX\\b[^<]*</div>\\s*<h1\\b)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The H1 and H2 patterns match only the opening tag, so the badge lands directly before
        /// the heading element.
        /// </summary>
        static readonly Regex FirstH1Re = new Regex(
            "(<h1\\b[^>]*>)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        static readonly Regex FirstH2Re = new Regex(
            "(<h2\\b[^>]*>)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        static readonly Regex BodyOpenRe = new Regex(
            "(<body\\b[^>]*>)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Inline logo badge (span with the Frame-1-1.png lockup) for report headers.
        /// </summary>
        public static string RenderVeltavexLogoBadgeHtml(int heightPx = 24, string extraStyle = "")
        {
            // Zero or negative heights fall back to the default; for example, heightPx 0 gives an
            // image 24px tall.
            int h = heightPx > 0 ? heightPx : 24;
            string src = GetVeltavexLogoDataUri();
            string extra = TurkishText.ToUnicode(extraStyle, true).Trim();
            // Adds a missing separator so the caller's style joins the inline style correctly; for
            // example, "margin-left:4px" becomes "margin-left:4px;".
            if (extra.Length > 0 && !extra.EndsWith(";", StringComparison.Ordinal))
            {
                extra += ";";
            }

            // The data-prm-brand-logo marker written here is what InjectVeltavexBrandingIntoHtml
            // looks for to avoid a second insert.
            return
                $"<span class=\"prm-brand-logo-badge\" data-prm-brand-logo=\"1\" " +
                $"style=\"display:inline-flex;align-items:center;background:#FFFFFF;border:1px solid " +
                $"#E2E8F0;border-radius:7px;padding:4px 10px;box-shadow:0 1px 2px rgba(15,23,42,0.04);" +
                $"flex-shrink:0;vertical-align:middle;{extra}\">" +
                $"<img src=\"{src}\" alt=\"Veltavex\" title=\"Veltavex BIM Suite\" " +
                $"style=\"height:{h}px;width:auto;display:block;\"/>" +
                "</span>";
        }

        /// <summary>
        /// Browser tab icon link using the icon data URI.
        /// </summary>
        public static string RenderVeltavexFaviconLinkHtml()
        {
            return
                $"<link rel=\"icon\" data-prm-favicon=\"1\" type=\"image/png\" href=\"{GetVeltavexIconDataUri()}\"/>";
        }

        /// <summary>
        /// Post-processes full report HTML: adds the favicon before <c>&lt;/head&gt;</c> and
        /// injects the Veltavex logo lockup once at the start of the header brand block.
        /// Tries brand-kicker / tb-brand targets first, then title / H1 / H2 / body-open.
        /// Idempotent: skips when HTML already contains <c>data-prm-brand-logo=\"1\"</c>.
        /// </summary>
        public static string InjectVeltavexBrandingIntoHtml(string html, int heightPx = 24)
        {
            html = TurkishText.ToUnicode(html, true);
            // Null or empty input is returned as is, with no favicon and no badge.
            if (string.IsNullOrEmpty(html)) return html;

            // Both quote styles of the marker are checked; the favicon is added only when a
            // closing head tag exists, and this runs before the logo check, so a page that already
            // has a logo can still gain a favicon.
            if (!html.Contains("data-prm-favicon=\"1\"") && !html.Contains("data-prm-favicon='1'")
                && HeadCloseRe.IsMatch(html))
            {
                string fav = RenderVeltavexFaviconLinkHtml();
                // The evaluator puts the link in front of the matched text, so the closing head
                // tag itself is kept.
                html = HeadCloseRe.Replace(html, m => fav + m.Value, 1);
            }

            // A page that already has a logo badge returns here, which makes a second call a no-op
            // once both markers are present.
            if (html.Contains("data-prm-brand-logo=\"1\"") || html.Contains("data-prm-brand-logo='1'"))
                return html;

            string badgeRow =
                "<div class=\"prm-brand-lockup-row\" style=\"display:flex;align-items:center;" +
                "margin:0 0 8px 0;\">" +
                RenderVeltavexLogoBadgeHtml(heightPx) +
                "</div>";

            // Priority order: an explicit brand class beats the VELTAVEX kicker pattern, which
            // beats bare headings. Only the first pattern that matches is used.
            Regex[] targets = new[]
            {
                KickerRe,
                TbBrandRe,
                UpperKickerBeforeH1Re,
                FirstH1Re,
                FirstH2Re,
            };
            foreach (Regex tr in targets)
            {
                if (!tr.IsMatch(html)) continue;
                // The badge row is put before the matched element, and the count of 1 limits it to
                // the first occurrence.
                return tr.Replace(html, m => badgeRow + m.Groups[1].Value, 1);
            }

            if (BodyOpenRe.IsMatch(html))
            {
                // For body the row goes after the opening tag, because content before it would sit
                // outside the body.
                return BodyOpenRe.Replace(html, m => m.Groups[1].Value + badgeRow, 1);
            }

            // With no body tag or other target, the HTML comes back unchanged apart from any
            // favicon added above.
            return html;
        }
    }
}
