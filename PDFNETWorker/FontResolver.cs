/*
 * Finds installed TrueType faces and chooses which one PDFsharp should use for a family name and a
 * piece of text. CreateFont and ResolveTypeface both go through Pick. Pick works on a face list
 * that Faces builds once from each font file's table directory and its name and head tables. A
 * face's cmap ranges are read only when Pick first asks how many characters that face covers.
 * PDFsharp later calls GetFont with the face key; GetFont reads the file, cuts a single face out
 * of a collection, and caches the bytes per key. The face list, each face's ranges and the byte
 * cache are static and shared by every call in the process.
 */
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace PDFNETWorker
{
    /// <summary>
    /// PDFsharp 用のフォント解決。インストール済みフォント（Windows は Fonts フォルダー、Linux は /usr/share/fonts など）の
    /// name 表からファミリー名を読み、名前で選ぶ。その字形を持たない・見つからないときは、字形を持つ別のフォントにする。
    /// フェイス名は "ファイルパス#オフセット"。TTC は該当フェイスだけを切り出して渡す（PDFsharp は TTC を読めない）。
    /// </summary>
    public class FontResolver : IFontResolver
    {
        /// <summary>
        /// Offset is where this face's table directory starts: 0 for a plain font file, or the
        /// collection's entry for a TTC. Names are normalized family names, and Bold and Italic
        /// come from head macStyle.
        /// </summary>
        record Face(string Path, int Offset, string[] Names, bool Bold, bool Italic)
        {
            /// <summary>
            /// CreateFont passes this key to XFont as the family, so ResolveTypeface and GetFont
            /// can find the same face again by exact match.
            /// </summary>
            public string Key => $"{Path}#{Offset}";
            /// <summary>
            /// A mutable field on the record, so Covers can fill it once and keep it. Each pair is
            /// an inclusive range of code points.
            /// </summary>
            public List<(int start, int end)>? Ranges;  // cmap の文字範囲（必要になってから読む）
        }

        /// <summary>
        /// Stays null until the first call to Faces, which then keeps the list for the rest of the
        /// process.
        /// </summary>
        static List<Face>? faces;
        /// <summary>
        /// Maps a face key to the bytes given to PDFsharp. It is accessed only inside the lock in
        /// GetFont.
        /// </summary>
        static readonly Dictionary<string, byte[]> fontData = [];

        /// <summary>ファミリー名と文字列に合うフォントで XFont を作る（太字・斜体は無ければ疑似）。</summary>
        public static XFont CreateFont(string family, string text, double size, bool bold, bool italic, bool underline)
        {
            // Pick returns null only when Faces found no usable face at all; otherwise the
            // best-covering face is always returned.
            var face = Pick(family, text, bold, italic) ?? throw new WorkerException("使えるフォントがありません。");
            // Bold and italic are requested even for a regular face; ResolveTypeface then tells
            // PDFsharp to simulate the styles that the face lacks.
            var style = (bold ? XFontStyleEx.Bold : 0) | (italic ? XFontStyleEx.Italic : 0) | (underline ? XFontStyleEx.Underline : 0);
            // Unicode encoding writes the text as glyph ids rather than a single-byte encoding, so
            // non-Latin characters survive.
            return new XFont(face.Key, size, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // The name is normally a face key from CreateFont and matches exactly. A plain family
            // name goes to Pick with empty text, which then chooses by name and style only.
            var face = Faces().FirstOrDefault(f => f.Key == familyName) ?? Pick(familyName, "", isBold, isItalic);
            // Simulation is requested only for a style that is wanted and missing: bold on a
            // regular face gives true, bold on a bold face gives false.
            return face == null ? null : new FontResolverInfo(face.Key, isBold && !face.Bold, isItalic && !face.Italic);
        }

        public byte[]? GetFont(string faceName)
        {
            lock (fontData)
            {
                if (fontData.TryGetValue(faceName, out var data))
                    return data;
                // The key must be one produced from Faces, because First throws when no face
                // matches.
                var face = Faces().First(f => f.Key == faceName);
                data = File.ReadAllBytes(face.Path);
                // For a collection, PDFsharp receives only the selected face, rebuilt as a
                // standalone font.
                if (U32(data, 0) == 0x74746366)  // 'ttcf'
                    data = ExtractFace(data, face.Offset);
                // The assignment both caches the bytes and returns them, so each face file is read
                // once per process.
                return fontData[faceName] = data;
            }
        }

        static Face? Pick(string family, string text, bool bold, bool italic)
        {
            // Example: "Foo Bar" becomes "foobar", the same form Names stores.
            string key = Normalize(family);
            // Runes count a surrogate pair as one code point. Space and control characters are
            // dropped, so text made only of spaces behaves like empty text.
            var chars = text.EnumerateRunes().Select(r => r.Value).Where(c => c > 0x20).Distinct().ToList();
            // 名前の合うフェイスを、太字・斜体の合うものから
            var named = Faces().Where(f => f.Names.Contains(key))
                .OrderBy(f => (f.Bold != bold ? 2 : 0) + (f.Italic != italic ? 1 : 0)).ToList();
            // Faces matching the name are ordered by a style penalty: a bold mismatch costs 2 and
            // an italic mismatch costs 1. So when bold is wanted, a bold italic face (penalty 1)
            // comes before a regular face (penalty 2). The first of them is used at once only if
            // it covers every character.
            if (named.Count > 0 && Covers(named[0], chars) == chars.Count)
                return named[0];
            // 字形を持つフォントへ（最も多くの文字を持つもの、同じなら太字・斜体の合うもの）
            var best = Faces().OrderByDescending(f => Covers(f, chars)).ThenBy(f => (f.Bold != bold ? 2 : 0) + (f.Italic != italic ? 1 : 0)).FirstOrDefault();
            // The named face still wins when it covers at least as many characters as the best
            // face overall. Example with 3 characters: named covers 2 and best covers 3 gives
            // best; named covers 2 and best covers 2 gives named.
            return named.Count > 0 && Covers(named[0], chars) >= Covers(best!, chars) ? named[0] : best;
        }

        /// <summary>
        /// Only ASCII spaces are removed, and case is folded with the invariant culture.
        /// </summary>
        static string Normalize(string name) => name.Replace(" ", "").ToLowerInvariant();

        static int Covers(Face f, List<int> chars)
        {
            // A failed cmap read leaves an empty list, so that face counts as covering nothing
            // from then on.
            f.Ranges ??= ReadCmap(f);
            // Each character is checked by a linear scan over the face's ranges.
            return chars.Count(c => f.Ranges.Any(r => r.start <= c && c <= r.end));
        }

        static IEnumerable<string> FontDirs()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // On Windows this checks the system font folder and the per-user font folder; on other
            // systems it checks the usual Unix folders. Folders that do not exist are filtered out
            // later, in Faces.
            if (OperatingSystem.IsWindows())
                return [Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows\Fonts")];
            return ["/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".fonts"), Path.Combine(home, ".local/share/fonts")];
        }

        // フォントファイルの表の一覧と name・head 表だけを読む（全体は読まない）
        static List<Face> Faces()
        {
            // The scan runs once per process, so fonts installed later are not seen.
            if (faces != null)
                return faces;
            var list = new List<Face>();
            // Files are searched recursively and extensions are compared case-insensitively. The
            // ordinal sort keeps face order, and so Pick's tie-breaks, the same on every run.
            var files = FontDirs().Where(Directory.Exists)
                .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                .Where(p => Path.GetExtension(p).ToLowerInvariant() is ".ttf" or ".ttc" or ".otf")
                .OrderBy(p => p, StringComparer.Ordinal);
            foreach (string path in files)
            {
                // Any read error skips the rest of that file. Faces of a collection that were
                // added before the error stay in the list.
                try
                {
                    using var fs = File.OpenRead(path);
                    // For a collection, these 12 bytes are the tag, the version and the face count
                    // at byte 8.
                    var head = Read(fs, 0, 12);
                    // A collection lists one 32-bit directory offset per face right after its
                    // header. A plain font has one face at offset 0.
                    var offsets = U32(head, 0) == 0x74746366
                        ? Enumerable.Range(0, (int)U32(head, 8)).Select(i => (int)U32(Read(fs, 12 + 4 * i, 4), 0)).ToList()
                        : [0];
                    foreach (int off in offsets)
                    {
                        var tables = Tables(fs, off);
                        // PDFsharp が扱える TrueType 輪郭（glyf）のフォントだけ
                        if (!tables.ContainsKey("glyf") || !tables.TryGetValue("name", out var name) || !tables.TryGetValue("head", out var hd))
                            continue;
                        // macStyle sits at byte 44 of the head table; bit 0 means bold and bit 1
                        // means italic.
                        int macStyle = U16(Read(fs, hd.off + 44, 2), 0);
                        list.Add(new Face(path, off, Names(Read(fs, name.off, name.len)), (macStyle & 1) != 0, (macStyle & 2) != 0));
                    }
                }
                catch (Exception)
                {
                    // 壊れたフォントは使わない
                }
            }
            return faces = list;
        }

        static Dictionary<string, (int off, int len)> Tables(FileStream fs, int off)
        {
            // numTables is at byte 4. Entries of 16 bytes (tag, checksum, offset, length) follow
            // from byte 12. Offsets count from the start of the file, even inside a collection.
            int n = U16(Read(fs, off + 4, 2), 0);
            var dir = Read(fs, off + 12, 16 * n);
            var tables = new Dictionary<string, (int, int)>();
            for (int i = 0; i < n; i++)
                tables[Encoding.ASCII.GetString(dir, 16 * i, 4)] = ((int)U32(dir, 16 * i + 8), (int)U32(dir, 16 * i + 12));
            return tables;
        }

        // name 表のファミリー名（ID 1 と 16、全言語）
        static string[] Names(byte[] t)
        {
            // The set removes names that repeat across platforms and languages.
            var names = new HashSet<string>();
            // The name table holds a record count at byte 2, the string storage offset at byte 4,
            // and 12-byte records from byte 6.
            int count = U16(t, 2), strings = U16(t, 4);
            for (int i = 0; i < count; i++)
            {
                int rec = 6 + 12 * i;
                // Record fields are platform at 0, name id at 6, length at 8 and string offset at
                // 10, counted from the storage area.
                int platform = U16(t, rec), id = U16(t, rec + 6), len = U16(t, rec + 8), pos = strings + U16(t, rec + 10);
                // Only name id 1 (family) and id 16 (typographic family) are kept. A record whose
                // string would run past the table is skipped.
                if ((id != 1 && id != 16) || pos + len > t.Length)
                    continue;
                // Unicode and Windows platform strings are read as UTF-16 big-endian; Macintosh
                // platform strings are read as Latin-1.
                if (platform == 0 || platform == 3)
                    names.Add(Normalize(Encoding.BigEndianUnicode.GetString(t, pos, len)));
                else if (platform == 1)
                    names.Add(Normalize(Encoding.Latin1.GetString(t, pos, len)));
            }
            return [.. names];
        }

        // cmap 表の文字範囲（Unicode の形式 12 か 4）
        static List<(int, int)> ReadCmap(Face f)
        {
            // Any failure, including a face with no cmap table (the indexer throws), returns this
            // empty list.
            var ranges = new List<(int, int)>();
            try
            {
                using var fs = File.OpenRead(f.Path);
                var (off, len) = Tables(fs, f.Offset)["cmap"];
                var t = Read(fs, off, len);
                // Encoding records are 8 bytes each from byte 4: platform, encoding and subtable
                // offset. Kept are the Unicode platform and Windows encodings 1 and 10.
                var subs = Enumerable.Range(0, U16(t, 2)).Select(i => (platform: U16(t, 4 + 8 * i), enc: U16(t, 6 + 8 * i), pos: (int)U32(t, 8 + 8 * i)))
                    .Where(s => s.platform == 0 || (s.platform == 3 && s.enc is 1 or 10))
                    .OrderBy(s => U16(t, s.pos) == 12 ? 0 : 1).ToList();
                // The ordering puts format 12 subtables first, since they reach past the BMP. The
                // first subtable of format 12 or 4 ends the loop; other formats are passed over.
                foreach (var s in subs)
                {
                    if (U16(t, s.pos) == 12)
                    {
                        // In format 12, the group count is at +12, and 12-byte groups (start, end,
                        // glyph) follow from +16.
                        for (int g = 0, n = (int)U32(t, s.pos + 12); g < n; g++)
                            ranges.Add(((int)U32(t, s.pos + 16 + 12 * g), (int)U32(t, s.pos + 20 + 12 * g)));
                        break;
                    }
                    if (U16(t, s.pos) == 4)
                    {
                        // In format 4, segCountX2 is at +6 and endCode starts at +14. startCode
                        // follows after a 2-byte pad. Example with 3 segments: ends at +14, +16,
                        // +18 and starts at +22, +24, +26.
                        int segs = U16(t, s.pos + 6) / 2;
                        for (int g = 0; g < segs; g++)
                        {
                            int end = U16(t, s.pos + 14 + 2 * g), start = U16(t, s.pos + 16 + 2 * segs + 2 * g);
                            // The closing segment that starts at 0xFFFF is left out.
                            if (start != 0xFFFF)
                                ranges.Add((start, end));
                        }
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // 読めなければ字形なしとみなす
            }
            return ranges;
        }

        // TTC から 1 フェイスを単独の TrueType フォントとして切り出す
        static byte[] ExtractFace(byte[] ttc, int off)
        {
            // The table count of the chosen face; its directory begins at off.
            int n = U16(ttc, off + 4);
            // The size is header plus directory plus each table's length rounded up to 4. Example:
            // a 5-byte table takes 8.
            var outp = new byte[12 + 16 * n + Enumerable.Range(0, n).Sum(i => ((int)U32(ttc, off + 24 + 16 * i) + 3) & ~3)];
            // The offset table and directory are copied as they are; only the table offsets are
            // rewritten below.
            Array.Copy(ttc, off, outp, 0, 12 + 16 * n);
            int pos = 12 + 16 * n;
            for (int i = 0; i < n; i++)
            {
                // src is an absolute offset into the collection file.
                int rec = 12 + 16 * i, src = (int)U32(ttc, off + rec + 8), len = (int)U32(ttc, off + rec + 12);
                Array.Copy(ttc, src, outp, pos, len);
                // The new offset is written big-endian into this table's entry in the copied
                // directory.
                outp[rec + 8] = (byte)(pos >> 24); outp[rec + 9] = (byte)(pos >> 16); outp[rec + 10] = (byte)(pos >> 8); outp[rec + 11] = (byte)pos;
                // The next table starts on a 4-byte boundary.
                pos += (len + 3) & ~3;
            }
            return outp;
        }

        static byte[] Read(FileStream fs, long off, int len)
        {
            var b = new byte[len];
            fs.Position = off;
            // ReadExactly throws at end of file, so short or truncated files end up in the
            // callers' catch blocks.
            fs.ReadExactly(b);
            return b;
        }

        /// <summary>
        /// Big-endian reads, as font files store integers.
        /// </summary>
        static int U16(byte[] b, int i) => b[i] << 8 | b[i + 1];
        static uint U32(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
    }
}
