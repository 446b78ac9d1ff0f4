/*
 * Groups and filters enriched warning dictionaries for display, validates PNG snapshot bytes down
 * to the deflate bit stream, and measures overlap between axis-aligned boxes.
 * GroupWarningsInteractive picks a grouping mode, builds groups through WarningGroup and orders
 * them with OrderWarningGroups; FilterWarningGroups then narrows such groups by remediation flag,
 * severity and a text query. ValidateWarningSnapshotPng walks the chunks and derives the exact
 * decompressed size from the header. It then calls ValidatePngDeflateFraming to replay the deflate
 * block structure before it inflates the data and checks the Adler-32 sum and the row filter
 * bytes. ComputeExactPairConflictMetrics works in millimetres and returns the same dictionary keys
 * whether it is given one box or two.
 */
using Veltavex.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
#pragma warning disable CS8600,CS8601,CS8602,CS8603,CS8604,CS8618,CS8625,CS8629,CS8632
namespace Veltavex.Tools.ModelHealthAuditor
{
    public static partial class ModelHealthRules
    {
        public static List<Dictionary<string, object>> GroupWarningsInteractive(IEnumerable<Dictionary<string, object>> enrichedWarnings, string groupingMode = "by_signature")
        {
            // A null mode, or one not in GroupingModes, falls back to by_signature, and empty
            // input returns an empty list before any mode-specific work.
            var mode = (groupingMode ?? "by_signature").Trim().ToLowerInvariant();
            if (!GroupingModes.Contains(mode)) mode = "by_signature";
            var warnings = (enrichedWarnings ?? Enumerable.Empty<Dictionary<string,object>>()).ToList();
            if (warnings.Count == 0) return new List<Dictionary<string, object>>();
            // The hotzone and workset modes return the delegated result directly, so their groups
            // never pass through OrderWarningGroups.
            if (mode == "by_hotzone") return ClusterWarningsBySpatialHotzones(warnings, 6000, 1200.0);
            if (mode == "by_workset") return WDList(AnalyzeWarningWorksharingAttribution(warnings)["workset_groups"]);
            var groups = new List<Dictionary<string, object>>();
            if (mode == "by_keystone")
            {
                // Each element shared by at least two warnings becomes a keystone group. A warning
                // listed under several such elements lands in each of their groups, because
                // assigned is only consulted when building the leftover group.
                var elementMap = WarningElementMap(warnings);
                var assigned = new HashSet<string>(StringComparer.Ordinal);
                // Larger element groups come first, and ties are broken by key.
                var ordered = from kvp in elementMap orderby kvp.Value.Count descending, kvp.Key select kvp;
                foreach (var kvp in ordered)
                {
                    if (kvp.Value.Count < 2) continue;
                    var first = kvp.Value[0];
                    // The display name comes from the first warning's categories, defaulting to
                    // "Element".
                    var elementName = WL(WGet(first, "categories", null)).Select(WS).FirstOrDefault() ?? "Element";
                    groups.Add(WarningGroup(kvp.Value, warnings.Count, mode, "KEYSTONE_" + kvp.Key, $"Kök Neden Eleman: {elementName} [ID {kvp.Key}] ({kvp.Value.Count} Zincirleme Uyarı)", WS(first, "domain_title_tr") + "  |  Kat: " + WS(first, "level_name"), kvp.Key));
                    foreach (var w in kvp.Value) assigned.Add(WS(w, "warning_id"));
                }
                // For example, with five warnings of which w1, w2 and w3 share one element, there
                // is one keystone group of three and a loose group holding w4 and w5.
                var loose = warnings.Where(w => !assigned.Contains(WS(w, "warning_id"))).ToList();
                if (loose.Count > 0) groups.Add(WarningGroup(loose, warnings.Count, mode, "SINGLE_ELEMENT_WARNINGS", $"Bağımsız / Tekil Uyarılar ({loose.Count} Adet)", "Tekil eleman çiftleri arasında oluşan yerel uyarılar", 0L));
            }
            else
            {
                // Any mode other than the four named ones groups on severity.
                string field = mode == "by_signature" ? "signature" : mode == "by_domain" ? "domain_id" : mode == "by_level" ? "level_name" : mode == "by_category_pair" ? "category_pair" : "severity";
                // Grouping is ordinal and case-sensitive, so "L1" and "l1" become separate groups.
                var activeGroups = warnings.GroupBy(w => WS(w, field), StringComparer.Ordinal);
                foreach (var grp in activeGroups)
                {
                    var first = grp.First();
                    string title, subtitle;
                    if (mode == "by_signature") { title = grp.Key; subtitle = WS(first, "domain_title_tr") + "  |  " + WS(first, "category_pair"); }
                    else if (mode == "by_domain") { title = WS(first, "domain_title_tr"); subtitle = "Teknik Disiplin: " + grp.Key + "  |  Varsayılan Önem: " + WS(first, "severity"); }
                    else if (mode == "by_level") { title = "Kat: " + grp.Key; subtitle = "Bu kattaki mimari/yapısal/MEP uyarıları"; }
                    else if (mode == "by_category_pair") { title = "Kategori Etkileşimi: " + grp.Key; subtitle = WS(first, "domain_title_tr"); }
                    else { title = "Önem Derecesi: " + grp.Key; subtitle = "Model performansı ve koordinasyon etki sınıfı"; }
                    groups.Add(WarningGroup(grp.ToList(), warnings.Count, mode, grp.Key, title, subtitle));
                }
            }
            return OrderWarningGroups(groups, "GRP-", true);
        }
        /// <summary>
        /// Returns the groups that pass all active conditions. A non-null minSeverity overrides
        /// severityFilter, and the severity check is an exact match on highest_severity, so HIGH
        /// keeps only groups whose highest severity is HIGH.
        /// </summary>
        public static List<Dictionary<string, object>> FilterWarningGroups(IEnumerable<Dictionary<string, object>> groups, string searchQuery = "", string severityFilter = "ALL", bool onlyAutoRemediable = false, string minSeverity = null)
        {
            string query = (searchQuery ?? "").Trim().ToLowerInvariant();
            // After invariant uppercasing, ALL, an empty value or TÜMÜ disable the severity check.
            string severity = (minSeverity ?? severityFilter ?? "ALL").Trim().ToUpperInvariant();
            return (groups ?? Enumerable.Empty<Dictionary<string,object>>()).Where(g => {
                if (onlyAutoRemediable && !WTruthy(WGet(g, "can_auto_remediate"))) return false;
                if (!(new[]{"ALL", "", "TÜMÜ"}.Contains(severity) || WS(g, "highest_severity") == severity)) return false;
                if (query.Length == 0) return true;
                // The query is a lowercase substring match over the title, subtitle, domain title
                // and at most the first 20 ids.
                return (WS(g, "group_title") + " " + WS(g, "group_subtitle") + " " + WS(g, "domain_title_tr") + " " + string.Join(" ", WIds(g).Take(20))).ToLowerInvariant().Contains(query);
            }).ToList();
        }
        /// <summary>
        /// Either returns true or throws ArgumentException (OverflowException from the checked
        /// cast), so it never returns false.
        /// </summary>
        public static bool ValidateWarningSnapshotPng(byte[] raw)
        {
            // Reads a big-endian unsigned 32-bit value, the byte order PNG uses for lengths,
            // dimensions and checksums.
            uint U32(byte[] bytes, int offset) => ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];
            // Bitwise CRC-32 with the reflected polynomial, computed over a chunk's type and data
            // as PNG requires.
            uint Crc(int offset, int count)
            {
                uint value = 0xffffffff;
                for (int i = offset; i < offset + count; i++)
                {
                    value ^= raw[i];
                    for (int bit = 0; bit < 8; bit++) value = (value >> 1) ^ ((value & 1) != 0 ? 0xedb88320 : 0);
                }
                return value ^ 0xffffffff;
            }
            if (raw == null || !raw.Take(8).SequenceEqual(new byte[] { 137,80,78,71,13,10,26,10 })) throw new ArgumentException("Snapshot must be a PNG");
            int offset = 8; byte[] ihdr = null; bool palette = false, iend = false;
            using var idat = new MemoryStream();
            while (offset < raw.Length)
            {
                // Every chunk needs at least 12 bytes of framing: length, type and CRC.
                if (raw.Length - offset < 12) throw new ArgumentException("Truncated PNG chunk");
                // next is computed in long so a huge declared length cannot wrap. For example, a
                // length near the uint maximum puts next past raw.Length and is rejected on the
                // following line.
                uint length = U32(raw, offset); long next = offset + (long)length + 12;
                if (next > raw.Length) throw new ArgumentException("Truncated PNG payload");
                string type = Encoding.ASCII.GetString(raw, offset + 4, 4);
                // The CRC covers length + 4 bytes, the type plus the data.
                if (Crc(offset + 4, checked((int)length + 4)) != U32(raw, (int)next - 4)) throw new ArgumentException("PNG checksum mismatch");
                if (ihdr == null && type != "IHDR") throw new ArgumentException("PNG IHDR must be first");
                // IHDR must be exactly 13 bytes and may appear only once.
                if (type == "IHDR") { if (ihdr != null || length != 13) throw new ArgumentException("Invalid PNG header"); ihdr = raw.Skip(offset + 8).Take(13).ToArray(); }
                else if (type == "PLTE") { if (length == 0 || length % 3 != 0 || length > 768 || idat.Length > 0) throw new ArgumentException("Invalid PNG palette"); palette = true; }
                else if (type == "IDAT") idat.Write(raw, offset + 8, (int)length);
                else if (type == "IEND") { if (length != 0 || next != raw.Length) throw new ArgumentException("Invalid PNG ending"); iend = true; }
                offset = (int)next;
            }
            if (ihdr == null || idat.Length == 0 || !iend) throw new ArgumentException("Incomplete PNG");
            // IHDR layout: width, height, then one byte each for bit depth, colour type,
            // compression, filter and interlace.
            long width = U32(ihdr, 0), height = U32(ihdr, 4); int depth = ihdr[8], color = ihdr[9], compression = ihdr[10], filter = ihdr[11], interlace = ihdr[12];
            // Allowed bit depths per PNG colour type; any colour type not listed is rejected
            // below.
            var depths = new Dictionary<int, int[]> { [0] = new[]{1,2,4,8,16}, [2]=new[]{8,16}, [3]=new[]{1,2,4,8}, [4]=new[]{8,16}, [6]=new[]{8,16} };
            if (width == 0 || height == 0 || !depths.TryGetValue(color, out var allowed) || !allowed.Contains(depth) || compression != 0 || filter != 0 || interlace > 1 || (color == 3 && !palette)) throw new ArgumentException("Invalid PNG dimensions or encoding");
            // bpp counts samples per pixel, not bytes, and is multiplied by the bit depth when
            // stride is computed.
            int bpp = color == 6 ? 4 : color == 4 ? 2 : color == 2 ? 3 : 1;
            // Each pass is x start, y start, x step, y step; interlaced images use the seven Adam7
            // passes.
            var passes = interlace == 0 ? new[]{new[]{0,0,1,1}} : new[]{new[]{0,0,8,8},new[]{4,0,8,8},new[]{0,4,4,8},new[]{2,0,4,4},new[]{0,2,2,4},new[]{1,0,2,2},new[]{0,1,1,2}};
            var rows = new List<(int Stride, int Count)>(); long expected = 0;
            foreach (var pass in passes)
            {
                // Ceiling division gives the pixels in a pass. For example, width 10 with x start
                // 4 and step 8 gives (10-4+7)/8 = 1 column.
                long w = Math.Max(0, (width - pass[0] + pass[2] - 1) / pass[2]), h = Math.Max(0, (height - pass[1] + pass[3] - 1) / pass[3]);
                // Stride is the row's bits rounded up to bytes plus one filter byte. For example,
                // 10 RGB pixels at depth 8 give (240+7)/8+1 = 31 bytes, so 10 rows expect 310
                // bytes. The 64 MiB cap is checked after each pass.
                if (w == 0 || h == 0) continue; long stride = (w * bpp * depth + 7) / 8 + 1; expected += stride * h; if (expected > 64L * 1024 * 1024) throw new ArgumentException("PNG decoded image exceeds the 64 MiB limit"); rows.Add(((int)stride, (int)h));
            }
            var zlib = idat.ToArray(); idat.Dispose();
            // The zlib header must declare deflate with a window field of at most 7 and a check
            // value divisible by 31, with no preset dictionary. Six bytes is the 2-byte header
            // plus the 4-byte Adler-32 trailer.
            if (zlib.Length < 6 || (zlib[0] & 0x0f) != 8 || (zlib[0] >> 4) > 7 || ((zlib[0] << 8 | zlib[1]) % 31) != 0 || (zlib[1] & 0x20) != 0) throw new ArgumentException("Invalid PNG deflate stream");
            // Walking the bit stream first enforces the expected size before any decompression
            // buffer is filled.
            ValidatePngDeflateFraming(zlib, expected);
            // The cast cannot overflow because expected was capped at 64 MiB.
            var decoded = new byte[(int)expected]; int read = 0;
            // Skips the 2-byte zlib header and the 4-byte trailer, because DeflateStream reads raw
            // deflate data.
            using (var input = new MemoryStream(zlib, 2, zlib.Length - 6))
            using (var inflate = new DeflateStream(input, CompressionMode.Decompress))
            {
                // Read may return fewer bytes than requested, so it loops until full or until the
                // stream ends.
                while (read < decoded.Length) { int n = inflate.Read(decoded, read, decoded.Length - read); if (n == 0) break; read += n; }
                // The extra ReadByte rejects any output beyond the expected size.
                if (read != decoded.Length || inflate.ReadByte() != -1) throw new ArgumentException("PNG scanline data size mismatch");
            }
            // Adler-32 over the decompressed bytes, compared with the big-endian trailer of the
            // zlib stream.
            uint checksumA = 1, checksumB = 0; foreach (byte datum in decoded) { checksumA = (checksumA + datum) % 65521; checksumB = (checksumB + checksumA) % 65521; }
            if (((checksumB << 16) | checksumA) != U32(zlib, zlib.Length - 4)) throw new ArgumentException("PNG stream checksum mismatch");
            int scan = 0;
            // The first byte of each row, pass by pass, is its filter type, and only 0 through 4
            // are valid.
            foreach (var row in rows) for (int i = 0; i < row.Count; i++) { if (decoded[scan] > 4) throw new ArgumentException("Invalid PNG scanline filter"); scan += row.Stride; }
            return true;
        }
        /// <summary>
        /// Replays the deflate block structure without producing output, counting decoded bytes in
        /// produced and throwing on any malformed block, size mismatch or trailing data.
        /// </summary>
        static void ValidatePngDeflateFraming(byte[] zlib, long expected)
        {
            // Builds a canonical Huffman code from code lengths. Each key is a leading 1 bit
            // followed by the length bits of the reversed code, so codes of different lengths
            // cannot collide.
            Dictionary<int,int> Tree(int[] lengths)
            {
                var counts = new int[16]; foreach (int length in lengths) { if (length < 0 || length > 15) throw new ArgumentException("Invalid deflate code length"); counts[length]++; }
                // left counts the codes still unused at each length; a negative value means the
                // lengths are oversubscribed, while incomplete trees pass.
                int left = 1; for (int i = 1; i <= 15; i++) { left = (left << 1) - counts[i]; if (left < 0) throw new ArgumentException("Oversubscribed deflate tree"); }
                // For lengths {2,1,3,3}, next becomes 0, 2 and 6 for lengths 1 to 3, so the codes
                // are 10, 0, 110 and 111.
                var next = new int[16]; int code = 0; for (int i = 1; i <= 15; i++) { code = (code + (i == 1 ? 0 : counts[i - 1])) << 1; next[i] = code; }
                var map = new Dictionary<int,int>();
                // Codes are bit-reversed because deflate stores Huffman codes starting with their
                // first bit in the low bits of each byte.
                for (int symbol = 0; symbol < lengths.Length; symbol++) { int length = lengths[symbol]; if (length == 0) continue; int value = next[length]++, source = value, reversed = 0; for (int b = 0; b < length; b++) { reversed = (reversed << 1) | (source & 1); source >>= 1; } map.Add((1 << length) | reversed, symbol); }
                return map;
            }
            // Reading starts after the 2-byte zlib header, and end stops before the Adler-32
            // trailer.
            int bit = 16, end = (zlib.Length - 4) * 8;
            int Bits(int count) { if (bit + count > end) throw new ArgumentException("Truncated PNG deflate block"); int value = 0; for (int i = 0; i < count; i++, bit++) value |= ((zlib[bit >> 3] >> (bit & 7)) & 1) << i; return value; }
            // Reads one bit at a time, building the key in the same layout Tree uses, and gives up
            // after 15 bits.
            int Symbol(Dictionary<int,int> tree) { int code = 0; for (int bits = 1; bits <= 15; bits++) { code |= Bits(1) << (bits - 1); if (tree.TryGetValue((1 << bits) | code, out int symbol)) return symbol; } throw new ArgumentException("Invalid PNG deflate symbol"); }
            // Base lengths and extra-bit counts for length symbols 257 to 285, and base distances
            // for distance codes 0 to 29, as deflate defines them.
            int[] bases={3,4,5,6,7,8,9,10,11,13,15,17,19,23,27,31,35,43,51,59,67,83,99,115,131,163,195,227,258}, extras={0,0,0,0,0,0,0,0,1,1,1,1,2,2,2,2,3,3,3,3,4,4,4,4,5,5,5,5,0}, distances={1,2,3,4,5,7,9,13,17,25,33,49,65,97,129,193,257,385,513,769,1025,1537,2049,3073,4097,6145,8193,12289,16385,24577};
            long produced = 0; bool final;
            do
            {
                // One final-block flag, then a 2-bit block type.
                final = Bits(1) != 0; int type = Bits(2);
                if (type == 0)
                {
                    // A stored block aligns to a byte boundary, then LEN must be the one's
                    // complement of NLEN, and its bytes are skipped.
                    bit = (bit + 7) & ~7; int len = Bits(16); if (((len ^ Bits(16)) & 0xffff) != 0xffff) throw new ArgumentException("Invalid stored deflate block"); if (bit + len * 8L > end) throw new ArgumentException("Truncated stored deflate block"); bit += len * 8; produced += len;
                }
                else if (type == 3) throw new ArgumentException("Reserved deflate block type");
                else
                {
                    int[] lengths, distances2;
                    // Fixed Huffman blocks use the code lengths deflate predefines.
                    if (type == 1) { lengths = Enumerable.Range(0,288).Select(i => i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : 8).ToArray(); distances2 = Enumerable.Repeat(5,32).ToArray(); }
                    else
                    {
                        // Dynamic header: code length 16 repeats the previous length 3 to 6 times,
                        // 17 writes 3 to 10 zeros, and 18 writes 11 to 138 zeros.
                        int litCount=Bits(5)+257,distCount=Bits(5)+1,codeCount=Bits(4)+4;int[] order={16,17,18,0,8,7,9,6,10,5,11,4,12,3,13,2,14,1,15};var codeLengths=new int[19];for(int i=0;i<codeCount;i++)codeLengths[order[i]]=Bits(3);var codeTree=Tree(codeLengths);var values=new List<int>();while(values.Count<litCount+distCount){int symbol=Symbol(codeTree),repeat=1,value=symbol;if(symbol==16){if(values.Count==0)throw new ArgumentException("Invalid deflate repeat");value=values[values.Count-1];repeat=Bits(2)+3;}else if(symbol==17){value=0;repeat=Bits(3)+3;}else if(symbol==18){value=0;repeat=Bits(7)+11;}if(values.Count+repeat>litCount+distCount)throw new ArgumentException("Deflate repeat exceeds tree");for(int i=0;i<repeat;i++)values.Add(value);}
                        lengths=values.Take(litCount).ToArray();distances2=values.Skip(litCount).ToArray();
                    }
                    // End-of-block symbol 256 must have a code, otherwise the block could never
                    // end.
                    if (lengths[256] == 0) throw new ArgumentException("Missing deflate end-of-block symbol");
                    var litTree = Tree(lengths); var distTree = Tree(distances2);
                    while (true)
                    {
                        int symbol = Symbol(litTree); if (symbol == 256) break;
                        // A literal adds one output byte.
                        if (symbol < 256) produced++;
                        else
                        {
                            if (symbol > 285) throw new ArgumentException("Reserved deflate length");
                            // For example, distance code 4 has base 5 and 1 extra bit, so it
                            // covers 5 to 6.
                            int li = symbol - 257; int length = bases[li] + Bits(extras[li]); int di = Symbol(distTree); if (di > 29) throw new ArgumentException("Reserved deflate distance");
                            // A back reference may not reach before the start of the output;
                            // produced spans all previous blocks, so references may cross block
                            // boundaries.
                            int distance = distances[di] + Bits(di < 4 ? 0 : di / 2 - 1); if (distance > produced) throw new ArgumentException("Invalid deflate back reference"); produced += length;
                        }
                        if (produced > expected) throw new ArgumentException("PNG scanline data size mismatch");
                    }
                }
                if (produced > expected) throw new ArgumentException("PNG scanline data size mismatch");
            } while (!final);
            // Output must equal expected exactly, and the stream may end only with padding bits in
            // the last byte before the trailer.
            if (produced != expected || (bit + 7) / 8 != zlib.Length - 4) throw new ArgumentException("Incomplete or trailing PNG deflate data");
        }
        /// <summary>
        /// Formats with a fixed number of decimals using the invariant culture, so "." is always
        /// the decimal separator.
        /// </summary>
        static string WF(double value, int digits) => WR(value, digits).ToString("F" + digits, System.Globalization.CultureInfo.InvariantCulture);
        public static Dictionary<string,object> ComputeExactPairConflictMetrics(object boxAMin,object boxAMax,object boxBMin=null,object boxBMax=null,double skewDyMm=0.0)
        {
            var amin=WPoint(boxAMin,null);var amax=WPoint(boxAMax,new[]{3000.0,250.0,3000.0});var xLen=Math.Max(1.0,amax[0]-amin[0]);var yLen=Math.Max(1.0,amax[1]-amin[1]);var maxDim=Math.Max(xLen,yLen);
            // With only box A, a negligible skew on a box whose smaller side exceeds 260 mm is
            // replaced by that side minus 200. For example, 4000×500 gives a skew of 300 and an
            // angle of atan2(300, 4000), about 4.289°.
            if(boxBMin==null||boxBMax==null){double skew=Math.Abs(skewDyMm);if(skew<=0.01&&Math.Min(xLen,yLen)>260.0)skew=WR(Math.Min(xLen,yLen)-200.0,1);double ang=skew>0?WR(Math.Atan2(skew,maxDim)*180.0/Math.PI,3):0.0;return new Dictionary<string,object>{["intersects_3d"]=false,["intersects_2d_xy"]=false,["intersection_min_mm"]=amin,["intersection_max_mm"]=amax,["overlap_dims_mm"]=new double[]{0,0,0},["overlap_length_mm"]=0.0,["overlap_area_sqm"]=0.0,["overlap_volume_m3"]=0.0,["separation_gap_mm"]=0.0,["angular_deviation_deg"]=ang,["lateral_drift_mm"]=WR(skew,1),["summary_badge_tr"]=ang>0?$"Aks Sapması: Δθ={WF(ang,2)}° (Δd={WF(skew,0)} mm / L={WF(maxDim,0)} mm)":$"Tekil Eleman Boyutu: {WF(xLen,0)}×{WF(yLen,0)} mm"};}
            // Intersection bounds are taken per axis, and negative extents on disjoint axes clamp
            // to zero.
            var bmin=WPoint(boxBMin,new[]{1500.0,0.0,0.0});var bmax=WPoint(boxBMax,new[]{4500.0,250.0,3000.0});var min=Enumerable.Range(0,3).Select(i=>Math.Max(amin[i],bmin[i])).ToArray();var max=Enumerable.Range(0,3).Select(i=>Math.Min(amax[i],bmax[i])).ToArray();var ovX=Math.Max(0,max[0]-min[0]);var ovY=Math.Max(0,max[1]-min[1]);var ovZ=Math.Max(0,max[2]-min[2]);
            // Plan overlap needs more than 1 mm in both X and Y, and 3D overlap also in Z. The gap
            // is the Euclidean length of per-axis gaps, so X ranges 0–1000 and 1300–2000 with Y
            // and Z overlapping give 300 mm. Area divides by 1e6 and volume by 1e9.
            bool intersects2d=ovX>1&&ovY>1;bool intersects3d=intersects2d&&ovZ>1;double sep=WR(Math.Sqrt(Enumerable.Range(0,3).Sum(i=>Math.Pow(Math.Max(0,Math.Max(amin[i]-bmax[i],bmin[i]-amax[i])),2))),1);double overlap=intersects2d?WR(Math.Max(ovX,ovY),1):0.0;double areaM2=intersects2d?WR((ovX*ovY)/1000000.0,3):0.0;double volM3=intersects3d?WR((ovX*ovY*ovZ)/1000000000.0,3):0.0;string badge=intersects3d?$"Çakışma: {WF(ovX,0)}×{WF(ovY,0)} mm ({WF(areaM2,2)} m² | {WF(volM3,2)} m³)":(intersects2d?$"2B Plan Binişmesi: {WF(ovX,0)}×{WF(ovY,0)} mm ({WF(areaM2,2)} m²)":"Kopuk Join Mesafesi: "+WF(sep,0)+" mm (Kesişim Yok)");
            // The two-box result always reports zero angular deviation and zero lateral drift.
            return new Dictionary<string,object>{["intersects_3d"]=intersects3d,["intersects_2d_xy"]=intersects2d,["intersection_min_mm"]=min.Select(x=>WR(x,1)).ToArray(),["intersection_max_mm"]=max.Select(x=>WR(x,1)).ToArray(),["overlap_dims_mm"]=new[]{ovX,ovY,ovZ}.Select(x=>WR(x,1)).ToArray(),["overlap_length_mm"]=overlap,["overlap_area_sqm"]=areaM2,["overlap_volume_m3"]=volM3,["separation_gap_mm"]=sep,["angular_deviation_deg"]=0.0,["lateral_drift_mm"]=0.0,["summary_badge_tr"]=badge};
        }
    }
}
