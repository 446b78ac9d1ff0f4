using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Core;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.LogoToVector
{
    /// <summary>
    /// Pure rules of Logo To Vector: options to and from settings, PNG reading and writing, the
    /// vectorisation (vtracer's SVG read back into millimetre colour layers) and the dry-run plan.
    /// </summary>
    public static class LogoToVectorRules
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // ---------------------------------------------------------------- options

        private static string SnakeCase(string name) => Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", "_").ToLowerInvariant();

        public static Dictionary<string, object?> OptionsToDictionary(LogoToVectorOptions opts)
        {
            var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in typeof(LogoToVectorOptions).GetProperties())
            {
                var v = p.GetValue(opts);
                d[SnakeCase(p.Name)] = v is List<string> list ? new List<string>(list) : v;
            }
            return d;
        }

        /// <summary>A copy of the base options (or defaults) with every snake_case key present in the dictionary applied.</summary>
        public static LogoToVectorOptions OptionsFromDictionary(IDictionary<string, object?>? d, LogoToVectorOptions? baseOptions = null)
        {
            var o = new LogoToVectorOptions();
            foreach (var p in typeof(LogoToVectorOptions).GetProperties())
            {
                var v = p.GetValue(baseOptions ?? o);
                p.SetValue(o, v is List<string> list ? new List<string>(list) : v);
            }
            if (d == null) return o;
            foreach (var p in typeof(LogoToVectorOptions).GetProperties())
            {
                if (!d.TryGetValue(SnakeCase(p.Name), out var raw) || raw == null) continue;
                try { p.SetValue(o, ConvertOption(raw, p.PropertyType)); } catch (FormatException) { } catch (InvalidCastException) { } catch (OverflowException) { }
            }
            return o;
        }

        private static object ConvertOption(object raw, Type type)
        {
            if (type == typeof(bool)) return PyText.Truthy(raw);
            if (type == typeof(List<string>))
            {
                var items = raw is string s ? s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries) : ((IEnumerable)raw).Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture));
                return items.Select(x => (x ?? string.Empty).Trim()).Where(x => x.Length > 0).ToList();
            }
            if (type == typeof(string)) return Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
            var text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            return type == typeof(int)
                ? (object)(int)Math.Round(double.Parse(text!, NumberStyles.Float, CultureInfo.InvariantCulture))
                : double.Parse(text!, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>Keeps letters, digits, '_' and '-'; other runs become '_'. Blank results give the fallback.</summary>
        public static string SanitizeName(string? name, string fallback)
        {
            var s = Regex.Replace((name ?? string.Empty).Trim(), @"[^\p{L}\p{Nd}_\-]+", "_").Trim('_');
            return s.Length == 0 ? fallback : s;
        }

        public static string EscapeHtml(string? s) => PyText.HtmlEscape(s ?? string.Empty);

        /// <summary>"#a1b2c3" gives "PRMT_Logo_A1B2C3", with "_NM" when the region is not masking (the name the service gives the type).</summary>
        public static string FormatFilledRegionTypeName(string hex, bool isMasking)
            => "PRMT_Logo_" + (hex ?? string.Empty).TrimStart('#').ToUpperInvariant() + (isMasking ? "" : "_NM");

        // ---------------------------------------------------------------- PNG

        /// <summary>Reads a non-interlaced PNG (grey, RGB, palette, grey+alpha, RGBA; 1-16 bits) into BGRA bytes.</summary>
        public static void DecodeBgra32(byte[] png, out int width, out int height, out byte[] bgra)
        {
            if (png == null || png.Length < 33 || !png.Take(8).SequenceEqual(PngSignature)) throw new InvalidDataException("Not a PNG image.");
            int depth = 0, colorType = 0, pos = 8;
            width = height = 0;
            byte[] palette = Array.Empty<byte>(), alphaTable = Array.Empty<byte>();
            var idat = new MemoryStream();
            while (pos + 8 <= png.Length)
            {
                int len = (png[pos] << 24) | (png[pos + 1] << 16) | (png[pos + 2] << 8) | png[pos + 3];
                var type = Encoding.ASCII.GetString(png, pos + 4, 4);
                int data = pos + 8;
                if (type == "IHDR")
                {
                    width = (png[data] << 24) | (png[data + 1] << 16) | (png[data + 2] << 8) | png[data + 3];
                    height = (png[data + 4] << 24) | (png[data + 5] << 16) | (png[data + 6] << 8) | png[data + 7];
                    depth = png[data + 8];
                    colorType = png[data + 9];
                    if (png[data + 12] != 0) throw new InvalidDataException("Interlaced PNG is not supported.");
                }
                else if (type == "PLTE") palette = png.Skip(data).Take(len).ToArray();
                else if (type == "tRNS") alphaTable = png.Skip(data).Take(len).ToArray();
                else if (type == "IDAT") idat.Write(png, data, len);
                else if (type == "IEND") break;
                pos = data + len + 4;
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException("Unknown PNG colour type.") };
            int bpp = Math.Max(1, channels * depth / 8), stride = (width * channels * depth + 7) / 8;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(new MemoryStream(idat.ToArray()), CompressionMode.Decompress)) z.CopyTo(raw);
            var src = raw.ToArray();
            var rows = new byte[height * stride];
            for (int y = 0; y < height; y++)
            {
                int f = src[y * (stride + 1)], o = y * stride;
                for (int x = 0; x < stride; x++)
                {
                    int a = x >= bpp ? rows[o + x - bpp] : 0, b = y > 0 ? rows[o - stride + x] : 0, c = x >= bpp && y > 0 ? rows[o - stride + x - bpp] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int pred = f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
                    rows[o + x] = (byte)(src[y * (stride + 1) + 1 + x] + pred);
                }
            }
            bgra = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int Sample(int ch)
                    {
                        if (depth >= 8) return rows[y * stride + (x * channels + ch) * depth / 8];
                        int bit = x * depth, v = rows[y * stride + bit / 8] >> (8 - depth - bit % 8) & ((1 << depth) - 1);
                        return colorType == 3 ? v : v * 255 / ((1 << depth) - 1);
                    }
                    int r, g, bl, al = 255;
                    if (colorType == 3)
                    {
                        int i = Sample(0);
                        r = palette[i * 3]; g = palette[i * 3 + 1]; bl = palette[i * 3 + 2];
                        if (i < alphaTable.Length) al = alphaTable[i];
                    }
                    else if (colorType >= 2 && colorType != 4) { r = Sample(0); g = Sample(1); bl = Sample(2); if (colorType == 6) al = Sample(3); }
                    else { r = g = bl = Sample(0); if (colorType == 4) al = Sample(1); }
                    int k = (y * width + x) * 4;
                    bgra[k] = (byte)bl; bgra[k + 1] = (byte)g; bgra[k + 2] = (byte)r; bgra[k + 3] = (byte)al;
                }
            }
        }

        private static uint Crc(byte[] data, int offset, int count)
        {
            uint c = 0xFFFFFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                c ^= data[i];
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return ~c;
        }

        /// <summary>Writes BGRA pixels as an 8-bit RGBA PNG.</summary>
        public static byte[] EncodePng(int width, int height, byte[] bgra)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    int k = (y * width + x) * 4;
                    raw.Write(new[] { bgra[k + 2], bgra[k + 1], bgra[k], bgra[k + 3] }, 0, 4);
                }
            }
            var zipped = new MemoryStream();
            using (var z = new ZLibStream(zipped, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var ms = new MemoryStream();
            ms.Write(PngSignature, 0, 8);
            void Chunk(string type, byte[] data)
            {
                var block = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                ms.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, 0, 4);
                ms.Write(block, 0, block.Length);
                uint crc = Crc(block, 0, block.Length);
                ms.Write(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc }, 0, 4);
            }
            Chunk("IHDR", new byte[] { (byte)(width >> 24), (byte)(width >> 16), (byte)(width >> 8), (byte)width, (byte)(height >> 24), (byte)(height >> 16), (byte)(height >> 8), (byte)height, 8, 6, 0, 0, 0 });
            Chunk("IDAT", zipped.ToArray());
            Chunk("IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        /// <summary>Nearest-neighbour resize of BGRA pixels.</summary>
        private static byte[] Resize(byte[] bgra, int w, int h, int nw, int nh)
        {
            var dst = new byte[nw * nh * 4];
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                    Buffer.BlockCopy(bgra, ((y * h / nh) * w + x * w / nw) * 4, dst, (y * nw + x) * 4, 4);
            return dst;
        }

        /// <summary>A PNG data URI at most maxPx on its longer side; empty when the bytes are not a readable PNG.</summary>
        public static string CreateThumbnailDataUri(byte[] png, int maxPx)
        {
            try
            {
                DecodeBgra32(png, out var w, out var h, out var bgra);
                double s = Math.Min(1.0, (double)maxPx / Math.Max(w, h));
                int nw = Math.Max(1, (int)Math.Round(w * s)), nh = Math.Max(1, (int)Math.Round(h * s));
                return "data:image/png;base64," + Convert.ToBase64String(EncodePng(nw, nh, Resize(bgra, w, h, nw, nh)));
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                return string.Empty;
            }
        }

        // ---------------------------------------------------------------- vectorisation

        /// <summary>Points around a loop: each segment's start, plus samples inside cubic segments.</summary>
        public static List<Vec2> SampleLoopPoints(IList<VectorSegment> segments, int samplesPerCurve)
        {
            var pts = new List<Vec2>();
            foreach (var s in segments ?? new List<VectorSegment>())
            {
                pts.Add(s.P0);
                if (!s.IsCubic) continue;
                for (int i = 1; i < Math.Max(1, samplesPerCurve); i++) pts.Add(Bezier(s, (double)i / samplesPerCurve));
            }
            return pts;
        }

        private static Vec2 Bezier(VectorSegment s, double t)
        {
            double u = 1 - t;
            return s.P0 * (u * u * u) + s.P1 * (3 * u * u * t) + s.P2 * (3 * u * t * t) + s.P3 * (t * t * t);
        }

        private static double SignedArea(IList<Vec2> pts)
        {
            double a = 0;
            for (int i = 0; i < pts.Count; i++) a += pts[i].X * pts[(i + 1) % pts.Count].Y - pts[(i + 1) % pts.Count].X * pts[i].Y;
            return a / 2;
        }

        // Traced as cutout whatever hierarchy the options name: each colour region comes with its
        // counters as holes (the loops after a path's first), as VectorizeRaster reads them.
        private static VTracerOptions ToVTracerOptions(LogoToVectorOptions o) => new VTracerOptions
        {
            Mode = o.CurveMode, FilterSpeckle = o.FilterSpeckle, ColorPrecision = o.ColorPrecision, GradientStep = o.GradientStep,
            SimplifyTolerance = o.SimplifyTolerance, MaxColors = o.MaxColors, PaletteHex = new List<string>(o.LockedPalette),
            Adaptive = o.AdaptiveThreshold, Clustering = o.Clustering, Hierarchical = "cutout", BwThreshold = o.BwThreshold,
        };

        private static (byte r, byte g, byte b) ParseHex(string hex)
        {
            var v = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        private static int ColorDistance(string a, string b)
        {
            var (r1, g1, b1) = ParseHex(a);
            var (r2, g2, b2) = ParseHex(b);
            return Math.Max(Math.Abs(r1 - r2), Math.Max(Math.Abs(g1 - g2), Math.Abs(b1 - b2)));
        }

        private static readonly Regex PathTag = new Regex(@"<path\b[^>]*>", RegexOptions.Compiled);
        private static readonly Regex PathToken = new Regex(@"[MmLlHhVvCcZz]|-?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?", RegexOptions.Compiled);

        private static string Attr(string tag, string name)
        {
            var m = Regex.Match(tag, "\\b" + name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        /// <summary>Reads one SVG path's data (M/L/H/V/C/Z, absolute or relative) into closed loops of segments in pixels.</summary>
        private static List<List<VectorSegment>> ParsePathData(string d, double tx, double ty)
        {
            var loops = new List<List<VectorSegment>>();
            List<VectorSegment>? current = null;
            var tokens = PathToken.Matches(d).Select(m => m.Value).ToList();
            double cx = 0, cy = 0, sx = 0, sy = 0;
            char cmd = 'M';
            Vec2 P(double x, double y) => new Vec2(x + tx, y + ty);
            void LineTo(double nx, double ny)
            {
                current?.Add(new VectorSegment { P0 = P(cx, cy), P1 = P(cx, cy), P2 = P(nx, ny), P3 = P(nx, ny) });
                cx = nx; cy = ny;
            }
            void Close()
            {
                if (current != null && (Math.Abs(cx - sx) > 1e-9 || Math.Abs(cy - sy) > 1e-9))
                    current.Add(new VectorSegment { P0 = P(cx, cy), P1 = P(cx, cy), P2 = P(sx, sy), P3 = P(sx, sy) });
                if (current != null && current.Count > 0) loops.Add(current);
                current = null;
                cx = sx; cy = sy;
            }
            for (int i = 0; i < tokens.Count;)
            {
                if (char.IsLetter(tokens[i][0])) cmd = tokens[i++][0];
                if (cmd == 'Z' || cmd == 'z') { Close(); continue; }
                bool rel = char.IsLower(cmd);
                double N() => double.Parse(tokens[i++], CultureInfo.InvariantCulture);
                double ox = rel ? cx : 0, oy = rel ? cy : 0;
                switch (char.ToUpperInvariant(cmd))
                {
                    case 'M':
                        Close();
                        cx = sx = ox + N(); cy = sy = oy + N();
                        current = new List<VectorSegment>();
                        cmd = rel ? 'l' : 'L';
                        break;
                    case 'L': LineTo(ox + N(), oy + N()); break;
                    case 'H': LineTo(ox + N(), cy); break;
                    case 'V': LineTo(cx, oy + N()); break;
                    case 'C':
                        double x1 = ox + N(), y1 = oy + N(), x2 = ox + N(), y2 = oy + N(), x = ox + N(), y = oy + N();
                        current?.Add(new VectorSegment { IsCubic = true, P0 = P(cx, cy), P1 = P(x1, y1), P2 = P(x2, y2), P3 = P(x, y) });
                        cx = x; cy = y;
                        break;
                    default:
                        i++;
                        break;
                }
            }
            Close();
            return loops;
        }

        /// <summary>
        /// Traces the raster with vtracer and reads its paths back as colour layers in millimetres
        /// (origin bottom-left, width TargetWidthMm). Small rasters are upscaled first; the
        /// background colour (the top-left pixel) and excluded colours are dropped; layers past
        /// MaxColors, or off the locked palette, merge into the nearest kept colour; loops under
        /// MinCurveLengthMm squared in area are skipped and shorter segments collapsed.
        /// </summary>
        public static LogoVectorDocument VectorizeRaster(byte[] imageBytes, LogoToVectorOptions opts, Func<bool>? shouldCancel = null)
        {
            if (imageBytes == null || imageBytes.Length == 0) throw new ArgumentException("No image data.");
            opts ??= new LogoToVectorOptions();
            var doc = new LogoVectorDocument();
            var png = imageBytes;
            string? background = null;
            int w = 0, h = 0, scale = 1;
            try
            {
                DecodeBgra32(imageBytes, out w, out h, out var bgra);
                if (opts.RemoveBackground && bgra[3] > 0) background = $"#{bgra[2]:X2}{bgra[1]:X2}{bgra[0]:X2}";
                if (opts.AutoUpscale && Math.Max(w, h) < 256)
                {
                    scale = Math.Min(8, (int)Math.Ceiling(256.0 / Math.Max(w, h)));
                    png = EncodePng(w * scale, h * scale, Resize(bgra, w, h, w * scale, h * scale));
                    doc.Stats.Upscaled = true;
                }
            }
            catch (InvalidDataException) { doc.Warnings.Add("The image is not a PNG; it was traced as given."); }
            if (shouldCancel != null && shouldCancel()) throw new OperationCanceledException();

            var run = VTracerRunner.Run(png, ToVTracerOptions(opts), shouldCancel);
            if (!run.Success) throw new InvalidOperationException("VTracer failed (" + run.ExePath + "): " + run.StdErr.Trim());
            var svgSize = Regex.Match(run.SvgContent, "<svg[^>]*\\bwidth=\"([\\d.]+)\"[^>]*\\bheight=\"([\\d.]+)\"");
            int tw = w * scale, th = h * scale;
            if (tw == 0 && svgSize.Success)
            {
                tw = (int)double.Parse(svgSize.Groups[1].Value, CultureInfo.InvariantCulture);
                th = (int)double.Parse(svgSize.Groups[2].Value, CultureInfo.InvariantCulture);
                w = tw; h = th;
            }
            if (tw <= 0 || th <= 0) throw new InvalidOperationException("VTracer returned no image size.");

            doc.SourceWidthPx = w;
            doc.SourceHeightPx = h;
            doc.TargetWidthMm = opts.TargetWidthMm > 0 ? opts.TargetWidthMm : 60.0;
            doc.TargetHeightMm = opts.LockAspectRatio || opts.TargetHeightMm <= 0 ? doc.TargetWidthMm * th / tw : opts.TargetHeightMm;
            double sx = doc.TargetWidthMm / tw, sy = doc.TargetHeightMm / th;
            double minLen = Math.Max(0.0, opts.MinCurveLengthMm);
            Vec2 ToMm(Vec2 p) => new Vec2(p.X * sx, (th - p.Y) * sy);

            var byColor = new Dictionary<string, VectorColorLayer>(StringComparer.OrdinalIgnoreCase);
            var areaByColor = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (Match tag in PathTag.Matches(run.SvgContent))
            {
                var fill = Attr(tag.Value, "fill").ToUpperInvariant();
                if (!Regex.IsMatch(fill, "^#[0-9A-F]{6}$")) continue;
                var tr = Regex.Match(Attr(tag.Value, "transform"), @"translate\(\s*(-?[\d.]+)[\s,]+(-?[\d.]+)\s*\)");
                double tx = tr.Success ? double.Parse(tr.Groups[1].Value, CultureInfo.InvariantCulture) : 0, ty = tr.Success ? double.Parse(tr.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
                VectorRegion? region = null;
                foreach (var rawLoop in ParsePathData(Attr(tag.Value, "d"), tx, ty))
                {
                    var segs = rawLoop.Select(s => new VectorSegment { IsCubic = s.IsCubic, P0 = ToMm(s.P0), P1 = ToMm(s.P1), P2 = ToMm(s.P2), P3 = ToMm(s.P3) }).ToList();
                    for (int i = 0; i < segs.Count && segs.Count > 3; i++)
                    {
                        if (segs[i].ChordLength >= minLen) continue;
                        var next = segs[(i + 1) % segs.Count];
                        next.P0 = segs[i].P0;
                        segs.RemoveAt(i--);
                        doc.Stats.CollapsedSegments++;
                    }
                    var area = SignedArea(SampleLoopPoints(segs, 4));
                    if (Math.Abs(area) < minLen * minLen || segs.Count < 2) { doc.Stats.SkippedTinyLoops++; continue; }
                    var loop = new VectorLoop { Segments = segs, SignedAreaMm2 = area, IsHole = region != null };
                    if (region == null) region = new VectorRegion { OuterLoop = loop };
                    else region.HoleLoops.Add(loop);
                }
                if (region == null) continue;
                if (!byColor.TryGetValue(fill, out var layer))
                {
                    var (r, g, b) = ParseHex(fill);
                    byColor[fill] = layer = new VectorColorLayer { HexColor = fill, R = r, G = g, B = b };
                    areaByColor[fill] = 0;
                }
                layer.Regions.Add(region);
                areaByColor[fill] += Math.Abs(region.OuterLoop.SignedAreaMm2);
            }

            double total = Math.Max(1e-9, areaByColor.Values.Sum());
            var excluded = new HashSet<string>(opts.ExcludedColors.Select(c => c.ToUpperInvariant()), StringComparer.OrdinalIgnoreCase);
            var bgDrop = byColor.Keys.Where(c => background != null && ColorDistance(c, background) <= opts.BgTolerance).ToList();
            doc.Palette = byColor.Values.Select(l => new VectorPaletteSwatch
            {
                Hex = l.HexColor, R = l.R, G = l.G, B = l.B, RegionCount = l.Regions.Count,
                PixelPercent = Math.Round(100.0 * areaByColor[l.HexColor] / total, 2), Excluded = excluded.Contains(l.HexColor) || bgDrop.Contains(l.HexColor),
            }).OrderByDescending(s => s.PixelPercent).ToList();

            var kept = byColor.Values.Where(l => !excluded.Contains(l.HexColor) && !bgDrop.Contains(l.HexColor)).ToList();
            var targets = opts.LockedPalette.Count > 0
                ? opts.LockedPalette.Select(c => "#" + c.TrimStart('#').ToUpperInvariant()).Where(c => Regex.IsMatch(c, "^#[0-9A-F]{6}$")).Distinct().ToList()
                : kept.OrderByDescending(l => areaByColor[l.HexColor]).Take(Math.Max(1, opts.MaxColors)).Select(l => l.HexColor).ToList();
            var merged = new Dictionary<string, VectorColorLayer>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in kept)
            {
                var to = targets.OrderBy(t => ColorDistance(t, l.HexColor)).First();
                if (!merged.TryGetValue(to, out var into))
                {
                    var (r, g, b) = ParseHex(to);
                    merged[to] = into = new VectorColorLayer { HexColor = to, R = r, G = g, B = b, LayerIndex = merged.Count };
                }
                into.Regions.AddRange(l.Regions);
            }
            doc.Layers = merged.Values.ToList();

            var allSegs = doc.Layers.SelectMany(l => l.Regions).SelectMany(r => new[] { r.OuterLoop }.Concat(r.HoleLoops)).SelectMany(lp => lp.Segments).ToList();
            doc.Stats.LayerCount = doc.Layers.Count;
            doc.Stats.RegionCount = doc.Layers.Sum(l => l.Regions.Count);
            doc.Stats.HoleCount = doc.Layers.Sum(l => l.Regions.Sum(r => r.HoleLoops.Count));
            doc.Stats.CurveCount = allSegs.Count;
            doc.Stats.SplineCount = allSegs.Count(s => s.IsCubic);
            doc.Stats.LineCount = allSegs.Count - doc.Stats.SplineCount;
            doc.Stats.VTracerElapsedMs = run.ElapsedMs;
            doc.Stats.TracedWidthPx = tw;
            doc.Stats.TracedHeightPx = th;
            doc.RawVTracerSvg = run.SvgContent;
            doc.PreviewSvg = RenderPreviewSvg(doc);
            doc.ThumbnailDataUri = CreateThumbnailDataUri(imageBytes, 140);
            doc.RasterDataUri = doc.ThumbnailDataUri.Length > 0 ? "data:image/png;base64," + Convert.ToBase64String(imageBytes) : string.Empty;
            if (doc.Stats.RegionCount == 0) doc.Warnings.Add("No colour region is left to place (all layers are empty, excluded or background).");
            return doc;
        }

        /// <summary>The layers as an SVG in millimetres (y back downwards for the screen).</summary>
        public static string RenderPreviewSvg(LogoVectorDocument doc)
        {
            string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
            string Pt(Vec2 p) => F(p.X) + " " + F(doc.TargetHeightMm - p.Y);
            var sb = new StringBuilder($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(doc.TargetWidthMm)} {F(doc.TargetHeightMm)}' width='{F(doc.TargetWidthMm)}mm' height='{F(doc.TargetHeightMm)}mm'>");
            foreach (var layer in doc.Layers)
            {
                var d = new StringBuilder();
                foreach (var loop in layer.Regions.SelectMany(r => new[] { r.OuterLoop }.Concat(r.HoleLoops)).Where(l => l.Segments.Count > 0))
                {
                    d.Append("M" + Pt(loop.Segments[0].P0));
                    foreach (var s in loop.Segments) d.Append(s.IsCubic ? " C" + Pt(s.P1) + " " + Pt(s.P2) + " " + Pt(s.P3) : " L" + Pt(s.P3));
                    d.Append(" Z ");
                }
                sb.Append($"<path fill='{layer.HexColor}' fill-rule='evenodd' d='{d}'/>");
            }
            return sb.Append("</svg>").ToString();
        }

        // ---------------------------------------------------------------- dry run

        public static LogoDryRunPlan BuildDryRunPlan(
            LogoVectorDocument vectorDoc, LogoToVectorOptions opts, string sourceName, string docTitle,
            string hostKind, string hostName, long ownerViewId, bool willCreateView, bool isTitleBlockTarget,
            string titleBlockName, IEnumerable<string> existingTypeNames, bool hasAnnotationRft, string lang)
        {
            bool isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            var vd = vectorDoc ?? new LogoVectorDocument();
            var existing = new HashSet<string>(existingTypeNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var typeNames = vd.Layers.Where(l => l.Regions.Count > 0).Select(l => FormatFilledRegionTypeName(l.HexColor, opts.IsMasking)).Distinct().ToList();
            bool annotation = string.Equals(opts.OutputMode, "generic_annotation", StringComparison.OrdinalIgnoreCase);
            var plan = new LogoDryRunPlan
            {
                OutputMode = opts.OutputMode, SourceName = sourceName ?? string.Empty, TargetDocTitle = docTitle ?? string.Empty,
                TargetHostKind = annotation && !isTitleBlockTarget ? "GenericAnnotationFamily" : hostKind, TargetViewName = hostName ?? string.Empty, TargetViewId = ownerViewId,
                WillCreateDraftingView = willCreateView && !annotation, IsTitleBlockReload = isTitleBlockTarget, TitleBlockName = titleBlockName ?? string.Empty,
                SourceWidthPx = vd.SourceWidthPx, SourceHeightPx = vd.SourceHeightPx, TargetWidthMm = vd.TargetWidthMm, TargetHeightMm = vd.TargetHeightMm,
                PlannedLayerCount = vd.Stats.LayerCount, PlannedRegionCount = vd.Stats.RegionCount, PlannedHoleCount = vd.Stats.HoleCount,
                PlannedTypeNames = typeNames, ReusedTypeCount = typeNames.Count(existing.Contains), EstimatedNewTypeCount = typeNames.Count(n => !existing.Contains(n)),
                PlannedCurveCount = vd.Stats.CurveCount, SplineCount = vd.Stats.SplineCount, LineCount = vd.Stats.LineCount,
                CollapsedSegments = vd.Stats.CollapsedSegments, SkippedTinyLoops = vd.Stats.SkippedTinyLoops,
                GroupRegions = opts.GroupRegions, IsMasking = opts.IsMasking, LineStyleMode = opts.LineStyleMode,
                FamilyName = opts.FamilyName, SaveRfaPath = opts.SaveRfaPath, HasAnnotationRft = hasAnnotationRft, OriginalImageAction = opts.OriginalImageAction,
                Warnings = new List<string>(vd.Warnings),
            };
            if (plan.PlannedRegionCount == 0) plan.Warnings.Add(isEn ? "There is no region to place." : "Yerleştirilecek bölge yok.");
            if (annotation && !isTitleBlockTarget && !hasAnnotationRft) plan.Warnings.Add(isEn ? "No Generic Annotation family template (.rft) was found." : "Generic Annotation aile şablonu (.rft) bulunamadı.");
            plan.CanProceed = plan.PlannedRegionCount > 0 && (!annotation || isTitleBlockTarget || hasAnnotationRft);
            plan.IsDestructive = isTitleBlockTarget || string.Equals(opts.OriginalImageAction, "delete", StringComparison.OrdinalIgnoreCase);
            plan.RequiresConfirmation = plan.IsDestructive;
            plan.SummaryMessage = isEn
                ? $"Dry-Run: {plan.PlannedRegionCount} region(s) in {plan.PlannedLayerCount} colour(s) into {plan.TargetHostKind} '{plan.TargetViewName}', {plan.EstimatedNewTypeCount} new / {plan.ReusedTypeCount} reused FilledRegionType(s)."
                : $"Dry-Run: {plan.PlannedLayerCount} renkte {plan.PlannedRegionCount} bölge {plan.TargetHostKind} '{plan.TargetViewName}' hedefine; {plan.EstimatedNewTypeCount} yeni / {plan.ReusedTypeCount} mevcut FilledRegionType.";
            return plan;
        }
    }
}
