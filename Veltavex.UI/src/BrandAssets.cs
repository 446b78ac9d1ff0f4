/*
 * Maps loose tool identifiers to canonical ids, then turns those ids into icon images, data URIs
 * and CSS for branding. NormalizeToolId feeds every tool lookup. GetToolIconBytes uses its result
 * to find an embedded PNG, which NormalizePngBytesToSquareBitmap fits into a square for ribbon and
 * window icons, while GetToolIconDataUri wraps the raw bytes for HTML. When a tool has no PNG, the
 * glyph drawn by CreateStudioIcon stands in, either as a bitmap or as a data URI through
 * GetIconDataUri. Logo, icon and font CSS strings are computed on first request and kept in static
 * fields, and icon bytes are kept per id and theme in a dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Veltavex.UI
{
    public static class BrandAssets
    {
        /// <summary>
        /// Keyed by "canonicalId|dark" or "canonicalId|light". Empty arrays are stored too, so a
        /// tool with no embedded icon is searched for in the manifest only once per theme.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> IconBytesCache =
            new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These are filled lazily, and each getter treats null or empty as not yet computed. An
        /// empty font CSS result is therefore rebuilt on every call.
        /// </summary>
        private static string cachedLogoDataUri;
        private static string cachedIconDataUri;
        private static string cachedFontFaceCss;

        /// <summary>
        /// Reduces an id to the "solve.&lt;name&gt;" form used for icon lookups, or to empty when
        /// it cannot be placed. The input is trimmed, cut at the first colon, lowercased, has
        /// dashes and spaces turned into underscores, and loses a leading "solve." before alias
        /// matching; for example " Model-Health:v2" becomes "model_health" and returns
        /// "solve.health".
        /// </summary>
        public static string NormalizeToolId(string toolId)
        {
            if (toolId == null || string.IsNullOrWhiteSpace(toolId)) return string.Empty;
            var t = toolId.Trim();
            var colon = t.IndexOf(':');
            // Only a colon after the first character cuts the id. ":health" keeps its colon,
            // matches no alias, lacks the prefix and so returns empty.
            if (colon > 0) t = t.Substring(0, colon).Trim();
            var k = t.ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
            // Stripping the prefix lets "solve.health" and "health" reach the same case label.
            if (k.StartsWith("solve.", StringComparison.Ordinal)) k = k.Substring("solve.".Length);
            switch (k)
            {
                case "health":
                case "model_health":
                case "model_health_auditor":
                    return "solve.health";
                case "enterprise75":
                case "enterprise":
                case "enterprise_bim_auditor":
                    return "solve.enterprise75";
                case "naming":
                case "naming_controller":
                case "template_controller":
                    return "solve.naming_controller";
                case "ai_qc":
                case "ai_qc_checker":
                    return "solve.ai_qc";
                case "room_materials":
                case "room_material_collector":
                    return "solve.room_materials";
                case "room_sync":
                case "room_parameter_synchronizer":
                    return "solve.room_sync";
                case "change_finishes":
                    return "solve.change_finishes";
                case "finish_by_room_data":
                case "finish_by_room":
                    return "solve.finish_by_room";
                case "room_to_3d":
                case "roomto3d":
                    return "solve.room_to_3d";
                case "room_3d_name":
                case "3d_room_name":
                    return "solve.room_3d_name";
                case "wall_area_calculator":
                case "wall_area":
                    return "solve.wall_area";
                case "wall_elevations":
                    return "solve.wall_elevations";
                case "wall_mark_to":
                case "wall_mark":
                    return "solve.wall_mark";
                case "wall_openings":
                case "wall_opening_by_elements":
                    return "solve.wall_openings";
                case "underlay_prep":
                case "underlay_view_prep":
                    return "solve.underlay_prep";
                case "remove_categories":
                    return "solve.remove_categories";
                case "viewport_line":
                case "viewport_liner":
                    return "solve.viewport_liner";
                case "room_book_autopilot":
                case "room_book":
                case "sheet_room_book":
                    return "solve.room_book";
                case "sheet_logo_to_vector":
                case "logo_to_vector":
                case "logo2vector":
                case "logo_vector":
                    return "solve.logo_to_vector";
                case "annotation":
                case "auto_dimension":
                    return "solve.auto_dimension";
                case "dimension_inspector":
                    return "solve.dimension_inspector";
                case "linelength":
                case "line_length":
                    return "solve.line_length";
                case "capitalizer":
                    return "solve.capitalizer";
                case "about":
                    return "solve.about";
                case "license":
                case "auth":
                    return "solve.license";
            }
            // Unknown ids survive only if they already carried the prefix. They come back from t,
            // lowercased but with dashes and spaces kept, so "Solve.New-Tool" returns
            // "solve.new-tool" while "new-tool" returns empty.
            return t.StartsWith("solve.", StringComparison.OrdinalIgnoreCase) ? t.ToLowerInvariant() : string.Empty;
        }

        /// <summary>Canonical PNG bytes for Ribbon / tool title (dark variant falls back to light). Empty when missing.</summary>
        public static byte[] GetToolIconBytes(string toolId, bool dark = false)
        {
            // An empty key returns before the cache is touched, so ids that cannot be placed never
            // add entries.
            var key = NormalizeToolId(toolId);
            if (string.IsNullOrEmpty(key)) return Array.Empty<byte>();
            var cacheKey = key + "|" + (dark ? "dark" : "light");
            return IconBytesCache.GetOrAdd(cacheKey, _ =>
            {
                try
                {
                    var asm = typeof(BrandAssets).Assembly;
                    var names = asm.GetManifestResourceNames();
                    string match = null;
                    // A dark request tries "<key>.dark.png" first, and the light resource is the
                    // fallback for both themes. Only the ending is compared, so whatever precedes
                    // ".Assets.Icons." in a manifest name does not matter, and the first matching
                    // name wins.
                    if (dark)
                    {
                        var darkSuffix = ".Assets.Icons." + key + ".dark.png";
                        match = names.FirstOrDefault(n =>
                            n.EndsWith(darkSuffix, StringComparison.OrdinalIgnoreCase));
                    }
                    if (match == null)
                    {
                        var lightSuffix = ".Assets.Icons." + key + ".png";
                        match = names.FirstOrDefault(n =>
                            n.EndsWith(lightSuffix, StringComparison.OrdinalIgnoreCase));
                    }
                    if (match != null)
                    {
                        // Copying into a MemoryStream gives a standalone array that stays valid
                        // after the resource stream is disposed.
                        using (var stream = asm.GetManifestResourceStream(match))
                        {
                            if (stream != null)
                            {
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
                }
                // A missing resource and any exception both end here, and this empty array is what
                // the dictionary keeps.
                return Array.Empty<byte>();
            });
        }

        /// <summary>
        /// Wraps the tool PNG as base64 for HTML. With no PNG, the studio glyph's data URI is
        /// returned instead, and since GetIconDataUri always yields a non-empty string, so does
        /// this method.
        /// </summary>
        public static string GetToolIconDataUri(string toolId, bool dark = false)
        {
            var bytes = GetToolIconBytes(toolId, dark);
            if (bytes.Length > 0)
                return "data:image/png;base64," + Convert.ToBase64String(bytes);
            return GetIconDataUri();
        }

        /// <summary>
        /// Decodes a bundled PNG and center-fits it into a transparent square canvas (uniform scale, aspect preserved).
        /// Used to keep Ribbon/WPF tool icons consistent regardless of source PNG dimensions.
        /// </summary>
        public static BitmapSource NormalizePngBytesToSquareBitmap(byte[] pngBytes, int size = 96)
        {
            // Null or empty input yields null, which CreateToolRibbonIcon takes as the cue to use
            // the studio glyph. A size below 1 is raised to 1.
            if (pngBytes == null || pngBytes.Length == 0) return null;
            var dim = Math.Max(1, size);
            try
            {
                using (var ms = new MemoryStream(pngBytes))
                {
                    var decoder = new BitmapImage();
                    decoder.BeginInit();
                    // OnLoad makes EndInit decode the whole stream at once, so the bitmap stays
                    // valid after the using block disposes ms. Freeze then makes the bitmap
                    // read-only and shareable across threads.
                    decoder.CacheOption = BitmapCacheOption.OnLoad;
                    decoder.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    decoder.StreamSource = ms;
                    decoder.EndInit();
                    decoder.Freeze();

                    // A zero pixel size falls back to the target dimension, so the divisions below
                    // never divide by zero.
                    var srcW = decoder.PixelWidth > 0 ? decoder.PixelWidth : dim;
                    var srcH = decoder.PixelHeight > 0 ? decoder.PixelHeight : dim;
                    // The uniform scale follows the tighter axis and centers the other one. A
                    // 200×100 PNG at size 96 gives scale min(0.48, 0.96) = 0.48, is drawn at 96×48
                    // and is offset 24 pixels down, which leaves transparent bands above and
                    // below.
                    var scale = Math.Min((double)dim / srcW, (double)dim / srcH);
                    var drawW = srcW * scale;
                    var drawH = srcH * scale;
                    var offsetX = (dim - drawW) / 2.0;
                    var offsetY = (dim - drawH) / 2.0;

                    var visual = new DrawingVisual();
                    RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
                    using (var dc = visual.RenderOpen())
                    {
                        dc.DrawImage(decoder, new Rect(offsetX, offsetY, drawW, drawH));
                    }

                    // Pbgra32 carries alpha, so pixels the image does not cover stay transparent.
                    // At 96 DPI one device-independent unit equals one pixel.
                    var target = new RenderTargetBitmap(dim, dim, 96, 96, PixelFormats.Pbgra32);
                    target.Render(visual);
                    target.Freeze();
                    return target;
                }
            }
            catch
            {
                // Decode or render failures are reported as null rather than thrown.
                return null;
            }
        }

        /// <summary>
        /// Applies the same fitting as NormalizePngBytesToSquareBitmap and re-encodes the result as
        /// PNG bytes. Any failure, including a null bitmap, gives an empty array.
        /// </summary>
        public static byte[] NormalizePngBytesToSquarePngBytes(byte[] pngBytes, int size = 96)
        {
            var bitmap = NormalizePngBytesToSquareBitmap(pngBytes, size);
            if (bitmap == null) return Array.Empty<byte>();
            try
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var ms = new MemoryStream())
                {
                    encoder.Save(ms);
                    return ms.ToArray();
                }
            }
            catch
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>Ribbon icon: per-tool PNG fitted into a square. Falls back to studio glyph.</summary>
        public static ImageSource CreateToolRibbonIcon(string toolId, int size = 32, bool dark = false)
        {
            // The size is clamped here too, so the studio glyph fallback also gets at least one
            // pixel.
            var dim = Math.Max(1, size);
            var fromPng = NormalizePngBytesToSquareBitmap(GetToolIconBytes(toolId, dark), dim);
            if (fromPng != null) return fromPng;
            return CreateStudioIcon(dim);
        }

        /// <summary>Tools task pane / window header — same canonical PNG.</summary>
        public static ImageSource CreateToolWindowIcon(string toolId, int size = 64, bool dark = false)
        {
            // Differs from the ribbon variant only in its default size of 64.
            return CreateToolRibbonIcon(toolId, size, dark);
        }

        /// <summary>
        /// Looks first in the pack resources of Veltavex.UI, then in the per-user Windows
        /// fonts folder. Returns empty when neither yields the file.
        /// </summary>
        public static string GetFontDataUri(string fileName, string mimeType)
        {
            // Loading through a pack URI needs the WPF pack scheme. If WPF is unavailable, the
            // exception is swallowed and the per-user fonts folder is tried next.
            try
            {
                var packUri = new Uri("pack://application:,,,/Veltavex.UI;component/Assets/Fonts/" + fileName, UriKind.Absolute);
                var stream = OpenPackResource(packUri);
                if (stream != null)
                {
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        return "data:" + mimeType + ";base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch
            {
            }

            try
            {
                // LocalApplicationData\Microsoft\Windows\Fonts is where Windows places fonts
                // installed for the current user only.
                var local = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft",
                    "Windows",
                    "Fonts",
                    fileName);
                if (File.Exists(local))
                    return "data:" + mimeType + ";base64," + Convert.ToBase64String(File.ReadAllBytes(local));
            }
            catch
            {
            }

            // An empty result tells GetFontFaceCss to omit the matching @font-face rule.
            return string.Empty;
        }

        public static string GetFontFaceCss()
        {
            // Only a non-empty result is cached, so when no font file is found the lookups repeat
            // on every call.
            if (!string.IsNullOrEmpty(cachedFontFaceCss))
                return cachedFontFaceCss;

            var sb = new StringBuilder();
            const string ttFamilyItalic = "TT Firs Neue";
            const string nexaFamily = "Nexa-Book";

            var mediumItalic = GetFontDataUri("TTFirsNeue-MediumItalic.ttf", "font/ttf");
            var regular = GetFontDataUri("TTFirsNeue-Medium.ttf", "font/ttf");
            var demiBold = GetFontDataUri("TTFirsNeue-DemiBold.ttf", "font/ttf");
            var bold = GetFontDataUri("TTFirsNeue-Bold.ttf", "font/ttf");
            var nexaWoff2 = GetFontDataUri("Nexa-Book.woff2", "font/woff2");
            // The TrueType file is read only when the WOFF2 file is missing, so at most one face
            // of the second family is emitted.
            var nexaTtf = string.IsNullOrEmpty(nexaWoff2) ? GetFontDataUri("Nexa-Book.ttf", "font/ttf") : string.Empty;

            // Each face is added only when its data was found. The local() sources come first in
            // src, so a renderer uses an installed copy before decoding the embedded data.
            if (!string.IsNullOrEmpty(mediumItalic))
                sb.AppendLine($"@font-face {{ font-family: '{ttFamilyItalic}'; font-style: italic; font-weight: 500; src: local('TT Firs Neue Medium Italic'), local('TTFirsNeue-MediumItalic'), url('{mediumItalic}') format('truetype'); }}");
            if (!string.IsNullOrEmpty(regular))
                sb.AppendLine($"@font-face {{ font-family: '{ttFamilyItalic}'; font-style: normal; font-weight: 500; src: local('TT Firs Neue Medium'), local('TTFirsNeue-Medium'), url('{regular}') format('truetype'); }}");
            if (!string.IsNullOrEmpty(demiBold))
                sb.AppendLine($"@font-face {{ font-family: '{ttFamilyItalic}'; font-style: normal; font-weight: 600; src: local('TT Firs Neue DemiBold'), local('TTFirsNeue-DemiBold'), url('{demiBold}') format('truetype'); }}");
            if (!string.IsNullOrEmpty(bold))
                sb.AppendLine($"@font-face {{ font-family: '{ttFamilyItalic}'; font-style: normal; font-weight: 700; src: local('TT Firs Neue Bold'), local('TTFirsNeue-Bold'), url('{bold}') format('truetype'); }}");

            // The weight range 400 700 lets this single face serve every weight in that span, so
            // none of those weights has to be synthesized.
            if (!string.IsNullOrEmpty(nexaWoff2))
                sb.AppendLine($"@font-face {{ font-family: '{nexaFamily}'; font-style: normal; font-weight: 400 700; src: local('Nexa-Book'), local('Nexa Book'), url('{nexaWoff2}') format('woff2'); }}");
            else if (!string.IsNullOrEmpty(nexaTtf))
                sb.AppendLine($"@font-face {{ font-family: '{nexaFamily}'; font-style: normal; font-weight: 400 700; src: local('Nexa-Book'), local('Nexa Book'), url('{nexaTtf}') format('truetype'); }}");

            cachedFontFaceCss = sb.ToString();
            return cachedFontFaceCss;
        }

        public static string GetLogoDataUri()
        {
            // Once set, the cached value is returned even if it is the fallback, so a failed pack
            // lookup is not retried.
            if (!string.IsNullOrEmpty(cachedLogoDataUri))
                return cachedLogoDataUri;

            try
            {
                var packUri = new Uri("pack://application:,,,/Veltavex.UI;component/Assets/VeltavexLogo.png", UriKind.Absolute);
                var stream = OpenPackResource(packUri);
                if (stream != null)
                {
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        cachedLogoDataUri = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                        return cachedLogoDataUri;
                    }
                }
            }
            catch
            {
            }

            // Reached when the pack resource is missing or cannot be opened. An inline SVG logo is
            // base64-encoded so that callers still get a usable image URI.
            cachedLogoDataUri = "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(
                "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"380\" height=\"68\" viewBox=\"0 0 380 68\">" +
                "<path fill=\"#0018FF\" d=\"M22 4h38v40L42 62H25V49h12l10-10V17H26L13 30v32H1V25L22 4z\"/>" +
                "<text x=\"82\" y=\"47\" font-family=\"Segoe UI,Inter,Arial,sans-serif\" font-size=\"38\" font-weight=\"600\" fill=\"#1C1E21\">Veltavex</text>" +
                "</svg>"));

            return cachedLogoDataUri;
        }

        public static string GetIconDataUri()
        {
            if (!string.IsNullOrEmpty(cachedIconDataUri))
                return cachedIconDataUri;

            try
            {
                // Renders the studio glyph at 64 pixels and encodes it as PNG, so the HTML icon
                // matches what CreateStudioIcon draws.
                cachedIconDataUri = "data:image/png;base64," + Convert.ToBase64String(EncodeStudioIconPng());
                return cachedIconDataUri;
            }
            catch
            {
                // If WPF rendering throws, an inline SVG square with a glyph is cached instead, so
                // this method always returns a non-empty URI.
                cachedIconDataUri = "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"64\" height=\"64\" viewBox=\"0 0 64 64\"><rect width=\"64\" height=\"64\" rx=\"10\" fill=\"#12309E\"/>" +
                    "<path fill=\"#F1F5F9\" d=\"M25 14h25v26L38 52H28v-8h7l7-7V22H28l-8 8v22h-8V27l13-13z\"/></svg>"));
                return cachedIconDataUri;
            }
        }

        /// <summary>
        /// The WPF calls sit in these two methods, so where WPF cannot load (no desktop runtime)
        /// the failure surfaces inside the caller's try and its fallback is used.
        /// </summary>
        private static Stream OpenPackResource(Uri packUri) => Application.GetResourceStream(packUri)?.Stream;

        /// <summary>
        /// Renders CreateStudioIcon(64) and serializes it as PNG. Exceptions propagate to
        /// GetIconDataUri, which supplies the SVG fallback.
        /// </summary>
        private static byte[] EncodeStudioIconPng()
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(CreateStudioIcon(64)));
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Draws the fallback glyph in code: a white rounded square with a colored outline and a
        /// filled shape, all scaled from a 64-unit design. accentOverride recolors both the outline
        /// and the shape; without it the two use different default colors.
        /// </summary>
        public static BitmapSource CreateStudioIcon(int size = 64, System.Windows.Media.Color? accentOverride = null)
        {
            var visual = new DrawingVisual();
            RenderOptions.SetEdgeMode(visual, EdgeMode.Unspecified);
            using (var dc = visual.RenderOpen())
            {
                // At size 64 the pen is 2.8 wide, so half the stroke (1.4) extends past the
                // rectangle edge and stays within the 2.5 padding. At size 32 the padding is 1.25,
                // the rectangle 29.5, the radius 7, and the pen width max(1.2, 1.4) = 1.4.
                var scale = size / 64.0;
                var rectPadding = 2.5 * scale;
                var rectSize = size - (2 * rectPadding);
                var radius = 14 * scale;
                var outlinePen = new Pen(new SolidColorBrush(accentOverride ?? System.Windows.Media.Color.FromRgb(23, 99, 171)), Math.Max(1.2, 2.8 * scale));
                dc.DrawRoundedRectangle(System.Windows.Media.Brushes.White, outlinePen, new Rect(rectPadding, rectPadding, rectSize, rectSize), radius, radius);

                var innerPad = 12 * scale;
                // The shape's coordinates lie on a 48-unit grid that P maps into the area inside
                // innerPad. At size 64, innerPad is 12 and the factor is (64 − 24)/48 ≈ 0.83, so
                // P(47, 1) lands at about (51.2, 12.8).
                var scaleTo96 = (size - 2 * innerPad) / 48.0;
                Point P(double x, double y) => new Point(innerPad + x * scaleTo96, innerPad + y * scaleTo96);

                // IsClosed joins the last polyline point back to StartPoint, which completes the
                // filled outline.
                var hFigure = new PathFigure { StartPoint = P(16, 1), IsClosed = true, IsFilled = true };
                hFigure.Segments.Add(new PolyLineSegment(new[]
                {
                    P(47, 1), P(47, 32), P(32, 47), P(20, 47), P(20, 37.5), P(28, 37.5),
                    P(37.5, 28), P(37.5, 10.5), P(20, 10.5), P(10, 20.5), P(10, 47), P(0.5, 47), P(0.5, 16.5)
                }, false));
                var hGeometry = new PathGeometry(new[] { hFigure });
                var accent = accentOverride ?? System.Windows.Media.Color.FromRgb(0, 16, 255);
                dc.DrawGeometry(new SolidColorBrush(accent), null, hGeometry);
            }

            // Rendering into a Pbgra32 target leaves the corners outside the rounded square
            // transparent. Freeze lets the bitmap be shared across threads and reused by
            // EncodeStudioIconPng.
            var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }
    }
}
