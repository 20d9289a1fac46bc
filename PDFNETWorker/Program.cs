/*
 * A command-line worker: Main dispatches on args[0], and each command reads files named in the
 * arguments and writes a PDF or JSON file. Main turns an exception into exit code 3 or 1 and a
 * single stderr line. merge and makeblankpage append to one temporary work PDF that persists
 * between runs. PDFs are opened from in-memory copies and saved through a temp-file-then-move
 * step. Rendering to PNG goes through PDFtoImage on an unrotated copy, and text extraction uses
 * PdfPig. The open, save, image and page-box helpers are also used by Stamp.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using BitMiracle.LibTiff.Classic;
using Newtonsoft.Json;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Tokens;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace PDFNETWorker
{
    /// <summary>
    /// アプリ(PDFNET)から起動される PDF 処理プログラム。args[0] がコマンド名。
    /// stdout には getpagesizes と makeblankpage の JSON だけを出す。失敗時は stderr に 1 行。
    /// 終了コード: 0 成功, 3 パスワードが必要・違う, 1 その他の失敗。
    /// </summary>
    public static class Program
    {
        // 作業中の文書（merge と makeblankpage が末尾に追加する）
        static string WorkPdf => Path.Combine(Path.GetTempPath(), "edit_temp_d.pdf");

        static readonly JsonSerializerSettings JsonOut = new() { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii };

        public static int Main(string[] args)
        {
            try
            {
                // Sets PDFsharp's process-wide resolver only when none is set yet.
                GlobalFontSettings.FontResolver ??= new FontResolver();
                // A missing argument becomes a user-facing error. stamp's fifth argument is
                // optional, and "" means no encryption.
                string Arg(int i) => i < args.Length ? args[i] : throw new WorkerException("引数が足りません。");
                switch (Arg(0))
                {
                    case "getpagesizes": GetPageSizes(); break;
                    case "makeblankpage": MakeBlankPage(Arg(1)); break;
                    case "merge": Merge(Arg(1)); break;
                    case "pdf2png": Pdf2Png(Arg(1), Arg(2)); break;
                    case "paging": Paging(Arg(1), Arg(2), Arg(3)); break;
                    case "stamp": Stamp.Run(Arg(1), Arg(2), Arg(3), args.Length > 4 ? args[4] : ""); break;
                    case "imageonly": ImageOnly(Arg(1), Arg(2)); break;
                    // Page numbers are parsed before the command runs, so text that is not a
                    // number fails early with a clear message.
                    case "2in1": TwoInOne(Arg(1), Page(Arg(2)), Page(Arg(3)), Arg(4)); break;
                    case "gettext": GetText(Arg(1), Page(Arg(2)), Arg(3)); break;
                    case "gettagtext": GetTagText(Arg(1), Arg(2)); break;
                    default: throw new WorkerException($"不明なコマンドです: {args[0]}");
                }
                return 0;
            }
            catch (PasswordException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 3;
            }
            catch (Exception ex)
            {
                // Unexpected exceptions get a generic prefix. Only the first line is written,
                // trimmed, so the caller reads exactly one line.
                string msg = ex is WorkerException ? ex.Message : $"PDF の処理に失敗しました: {ex.Message}";
                Console.Error.WriteLine(msg.Split('\n')[0].Trim());
                return 1;
            }
        }

        static int Page(string s) => int.TryParse(s, out int n) ? n : throw new WorkerException($"ページ番号が不正です: {s}");

        // "path?password" を最初の '?' で分ける
        static (string path, string password) SplitPassword(string arg)
        {
            int i = arg.IndexOf('?');
            // Example: "a.pdf?pw?x" gives ("a.pdf", "pw?x"); with no '?' the password is empty.
            return i < 0 ? (arg, "") : (arg[..i], arg[(i + 1)..]);
        }

        /// <summary>PDF を開く。ファイルはメモリに読み込むので、同じパスへ上書き保存できる。</summary>
        public static PdfDocument OpenPdf(string path, string password = "", PdfDocumentOpenMode mode = PdfDocumentOpenMode.Import)
        {
            if (!File.Exists(path))
                throw new WorkerException($"ファイルがありません: {path}");
            bool needPassword = false;
            // Reading the whole file into memory means the path is not held open, so SaveAtomic
            // can replace it. PDFsharp calls the provider when it needs another password; aborting
            // there and setting the flag turns a missing or wrong password into PasswordException.
            var doc = PdfReader.Open(new MemoryStream(File.ReadAllBytes(path)), password, mode, a => { needPassword = true; a.Abort = true; });
            if (doc == null || needPassword)
                throw new PasswordException();
            return doc;
        }

        /// <summary>一時ファイルに書いてから置き換える（失敗時に中途半端な出力を残さない）。</summary>
        public static void SaveAtomic(PdfDocument doc, string path)
        {
            // The process id in the name keeps two workers from sharing one temp file.
            string tmp = path + ".tmp" + Environment.ProcessId;
            try
            {
                doc.Save(tmp);
                // Overwrite is allowed, so an existing output file is replaced in a single move.
                File.Move(tmp, path, true);
            }
            finally
            {
                // After a successful move there is nothing left to delete. After a failure, the
                // partial temp file is removed.
                File.Delete(tmp);
            }
        }

        /// <summary>
        /// UTF-8 without a byte order mark.
        /// </summary>
        static void WriteJson(string path, object value) =>
            File.WriteAllText(path, JsonConvert.SerializeObject(value, JsonOut), new UTF8Encoding(false));

        /// <summary>
        /// Rounds to the nearest quarter turn and maps the result into 0 to 270. Example: -90 gives
        /// -90 % 360 = -90, plus 360, which is 270. 450 gives 90, 44 gives 0, and 135 gives 180
        /// (1.5 rounds to even).
        /// </summary>
        public static int NormalizeRotation(int r) => ((int)Math.Round(r / 90.0) * 90 % 360 + 360) % 360;

        /// <summary>ページの見える範囲（CropBox、無ければ MediaBox）。回転前の向き。</summary>
        public static PdfRectangle PageBox(PdfPage page) =>
            page.CropBoxReadOnly is { Width: > 0, Height: > 0 } crop ? crop : page.MediaBox;

        static PdfPage AddBlankPage(PdfDocument doc, double w, double h)
        {
            var page = doc.AddPage();
            // The new page's MediaBox has its origin at 0,0.
            page.MediaBox = new PdfRectangle(new XPoint(0, 0), new XPoint(w, h));
            return page;
        }

        // 用紙サイズ一覧（PDFsharp の PageSize と同じ表）
        static IEnumerable<PaperInfo> Papers() =>
            Enum.GetValues<PageSize>().Where(s => s != PageSize.Undefined).Select(s =>
            {
                var size = PageSizeConverter.ToSize(s);
                return new PaperInfo { Name = s.ToString(), Width = size.Width, Height = size.Height };
            });

        /// <summary>
        /// Written to stdout, for the caller to read.
        /// </summary>
        static void GetPageSizes() =>
            Console.Out.Write(JsonConvert.SerializeObject(Papers().ToList(), JsonOut));

        static void MakeBlankPage(string paperName)
        {
            // Paper names are matched case-insensitively against the PageSize enum names.
            var paper = Papers().FirstOrDefault(p => p.Name.Equals(paperName, StringComparison.OrdinalIgnoreCase))
                ?? throw new WorkerException($"用紙サイズが不明です: {paperName}");
            // An existing work file is reopened in Modify mode, so the page is appended after
            // earlier merges.
            var doc = File.Exists(WorkPdf) ? OpenPdf(WorkPdf, "", PdfDocumentOpenMode.Modify) : new PdfDocument();
            AddBlankPage(doc, paper.Width, paper.Height);
            // The new page is last, so the page count is its 1-based number.
            int n = doc.PageCount;
            SaveAtomic(doc, WorkPdf);
            var result = new WorkerResult();
            result.PageInfo.Add(new PageInfo { PageNumber = n, OriginalPageNumber = n, Rotation = 0, WidthPt = paper.Width, HeightPt = paper.Height });
            Console.Out.Write(JsonConvert.SerializeObject(result, JsonOut));
        }

        /// <summary>
        /// Merge treats these extensions as images and opens everything else as a PDF.
        /// </summary>
        static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".emf", ".wmf"];

        /// <summary>画像を読む。PDFsharp が読めない形式（GIF など）は SkiaSharp で PNG にする。</summary>
        public static XImage LoadImage(string path)
        {
            if (Path.GetExtension(path).ToLowerInvariant() is ".emf" or ".wmf")
                return MetafileImage(path);
            try
            {
                // PDFsharp is tried first; any failure falls back to SkiaSharp.
                return XImage.FromFile(path);
            }
            catch (Exception)
            {
                // Decode returns null for a format it cannot read, which becomes a user-facing
                // error. PNG re-encoding is lossless.
                using var bmp = SKBitmap.Decode(path) ?? throw new WorkerException($"この画像形式は読めません: {Path.GetFileName(path)}");
                return XImage.FromStream(new MemoryStream(bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray()));
            }
        }

        /// <summary>EMF/WMF をアプリ（Imaging.LoadStampImage）と同じく GDI+ で PNG にする。GDI+ は Windows にだけある。</summary>
        static XImage MetafileImage(string path)
        {
            if (!OperatingSystem.IsWindows())
                throw new WorkerException("EMF/WMF は GDI+ の無いこの OS では読めません。");
            using var meta = new System.Drawing.Imaging.Metafile(path);
            // The bitmap takes the metafile's own pixel size.
            using var bmp = new System.Drawing.Bitmap(meta.Width, meta.Height);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
                g.DrawImage(meta, 0, 0, meta.Width, meta.Height);
            var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return XImage.FromStream(new MemoryStream(ms.ToArray()));
        }

        /// <summary>TIFF の各ページを (画像, 幅 pt, 高さ pt) にする。大きさは各ページの解像度から（無ければ 96 dpi）。</summary>
        static List<(XImage img, double w, double h)> TiffPages(string path)
        {
            // Open returns null on failure; the using statement closes the file after the last
            // page.
            using var tif = Tiff.Open(path, "r") ?? throw new WorkerException($"この画像形式は読めません: {Path.GetFileName(path)}");
            var pages = new List<(XImage img, double w, double h)>();
            // The loop yields one entry per TIFF directory; ReadDirectory moves to the next one
            // and returns false after the last.
            do
            {
                int w = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), h = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                var raster = new int[w * h];
                // TOPLEFT puts row 0 at the top, matching SKBitmap's row order.
                if (!tif.ReadRGBAImageOriented(w, h, raster, Orientation.TOPLEFT))
                    throw new WorkerException($"この画像形式は読めません: {Path.GetFileName(path)}");
                // raster の各 int はメモリ上 R, G, B, A の順
                using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul));
                // The ints are copied as raw memory; their byte order matches Rgba8888 as noted
                // above.
                Marshal.Copy(raster, 0, bmp.GetPixels(), raster.Length);
                // 解像度の単位: 2 インチ（既定）, 3 センチ, 1 単位なし
                int unit = tif.GetFieldDefaulted(TiffTag.RESOLUTIONUNIT)[0].ToInt();
                // Returns 96 when the unit is 1 or the tag is missing or not positive. Centimetre
                // values are multiplied by 2.54: 118.11 pixels per cm gives 300 dpi.
                double Dpi(TiffTag tag) => unit != 1 && tif.GetField(tag) is { } v && v[0].ToDouble() > 0 ? v[0].ToDouble() * (unit == 3 ? 2.54 : 1) : 96;
                var img = XImage.FromStream(new MemoryStream(bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray()));
                // Example: 2480 pixels at 300 dpi gives 595.2 pt.
                pages.Add((img, w * 72 / Dpi(TiffTag.XRESOLUTION), h * 72 / Dpi(TiffTag.YRESOLUTION)));
            }
            while (tif.ReadDirectory());
            return pages;
        }

        /// <summary>画像の大きさ（ポイント）。ピクセル × 72 / dpi（幅は横、高さは縦の解像度）。</summary>
        public static (double w, double h) ImageSizePt(string path, XImage img)
        {
            // dpi 不明（PNG に pHYs なし・JFIF の単位なし）は WPF と同じく 96 dpi とする
            var bytes = File.ReadAllBytes(path);
            // Checks a JPEG start marker, "JFIF" at byte 6 and a density unit byte of 0 at byte
            // 13, where 0 means the density is only an aspect ratio.
            bool jfifWithoutUnit = bytes[0] == 0xFF && bytes[1] == 0xD8 && Encoding.ASCII.GetString(bytes, 6, 4) == "JFIF" && bytes[13] == 0;
            // A PNG signature has "PNG" at bytes 1 to 3.
            bool png = Encoding.ASCII.GetString(bytes, 1, 3) == "PNG";
            // 幅は横解像度、高さは縦解像度で割る（横と縦の dpi が違う画像も縦横比を保つ）
            var (dpiX, dpiY) = png ? PngDpi(bytes) : !jfifWithoutUnit && img.HorizontalResolution > 0 ? (img.HorizontalResolution, img.VerticalResolution) : (96.0, 96.0);
            // Example: 800 pixels at 96 dpi gives 600 pt.
            return (img.PixelWidth * 72 / dpiX, img.PixelHeight * 72 / dpiY);
        }

        // PNG の pHYs（IDAT より前）の横・縦解像度。単位がメートルでなければ 96 dpi
        static (double x, double y) PngDpi(byte[] png)
        {
            // Chunks start after the 8-byte signature; each is length, type, data and CRC, so the
            // next chunk starts 12 + length further on. The 17-byte bound makes the pHYs unit byte
            // at i + 16 readable.
            for (int i = 8; i + 17 <= png.Length; i += 12 + BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(i)))
            {
                string type = Encoding.ASCII.GetString(png, i + 4, 4);
                if (type == "IDAT")
                    break;
                // Unit 1 is pixels per metre; multiplying by 0.0254 gives dpi, so 11811 becomes
                // about 300.
                if (type == "pHYs" && png[i + 16] == 1)
                    return (BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(i + 8)) * 0.0254, BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(i + 12)) * 0.0254);
            }
            return (96, 96);
        }

        static void Merge(string arg)
        {
            var (path, password) = SplitPassword(arg);
            if (!File.Exists(path))
                throw new WorkerException($"ファイルがありません: {path}");
            // When no work file exists, this merge starts a new document.
            var doc = File.Exists(WorkPdf) ? OpenPdf(WorkPdf, "", PdfDocumentOpenMode.Modify) : new PdfDocument();
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ImageExtensions.Contains(ext))
            {
                (XImage img, double w, double h) OneImage()
                {
                    var img = LoadImage(path);
                    var (w, h) = ImageSizePt(path, img);
                    return (img, w, h);
                }
                // 画像 1 枚を 1 ページに（TIFF は各ページを 1 ページずつ）
                foreach (var (img, w, h) in ext is ".tif" or ".tiff" ? TiffPages(path) : [OneImage()])
                {
                    // Each page is sized to the image in points, and the image fills it.
                    using var gfx = XGraphics.FromPdfPage(AddBlankPage(doc, w, h));
                    gfx.DrawImage(img, 0, 0, w, h);
                }
            }
            else
            {
                // Opened in Import mode, the default for OpenPdf, so PDFsharp can copy its pages
                // into doc.
                var src = OpenPdf(path, password);
                foreach (var page in src.Pages)
                    doc.AddPage(page);
            }
            SaveAtomic(doc, WorkPdf);
        }

        /// <summary>指定ページを /Rotate 0・見える範囲だけにした暗号化なしの複製（回転前の向きで描画・配置するため）。</summary>
        static (byte[] pdf, List<int> rotations) UnrotatedCopy(PdfDocument src, IEnumerable<int> pageNumbers)
        {
            var copy = new PdfDocument();
            var rotations = new List<int>();
            foreach (int n in pageNumbers)
            {
                // Page numbers are 1-based.
                var page = copy.AddPage(src.Pages[n - 1]);
                // The rotation is recorded before /Rotate is cleared.
                rotations.Add(NormalizeRotation(page.Rotate));
                page.Rotate = 0;
                // The box comes from the imported copy, so only the visible area is rendered or
                // placed.
                page.MediaBox = PageBox(page);
            }
            var ms = new MemoryStream();
            copy.Save(ms);
            return (ms.ToArray(), rotations);
        }

        static void Pdf2Png(string arg, string jsonPath)
        {
            var (path, password) = SplitPassword(arg);
            var src = OpenPdf(path, password);
            var (pdf, rotations) = UnrotatedCopy(src, Enumerable.Range(1, src.PageCount));
            var list = new List<PageRawInfo>();
            // 150 dpi、/Rotate は適用しない（アプリが Rotation で回して表示する）。PNG に dpi 情報は付かない
            int i = 0;
            // Bitmaps arrive in page order, so the counter i pairs each one with its source page
            // and rotation.
            foreach (var bitmap in PDFtoImage.Conversion.ToImages(pdf, null, new PDFtoImage.RenderOptions { Dpi = 150, WithAnnotations = true }))
            {
                using (bitmap)
                {
                    // The size comes from the source page's visible box, in the orientation before
                    // rotation.
                    var box = PageBox(src.Pages[i]);
                    list.Add(new PageRawInfo { Bytes = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray(), OriginalPageNumber = i + 1, Rotation = rotations[i], WidthPt = box.Width, HeightPt = box.Height });
                }
                i++;
            }
            WriteJson(jsonPath, list);
        }

        static void Paging(string srcPath, string destPath, string jsonPath)
        {
            // JSON of null becomes an empty list, which is then rejected.
            var pages = JsonConvert.DeserializeObject<List<PageInfo>>(File.ReadAllText(jsonPath)) ?? [];
            if (pages.Count == 0)
                throw new WorkerException("ページがありません。");
            var src = OpenPdf(srcPath);
            var doc = new PdfDocument();
            // リストの順に、src の OriginalPageNumber ページを Rotation の向きで
            foreach (var info in pages)
            {
                if (info.OriginalPageNumber < 1 || info.OriginalPageNumber > src.PageCount)
                    throw new WorkerException($"ページ {info.OriginalPageNumber} がありません。");
                // Pages are added in list order, and the same original page may appear more than
                // once. /Rotate is set to the given value, not added to the page's existing
                // rotation.
                doc.AddPage(src.Pages[info.OriginalPageNumber - 1]).Rotate = NormalizeRotation(info.Rotation);
            }
            SaveAtomic(doc, destPath);
        }

        static void ImageOnly(string jsonPath, string outPath)
        {
            var pages = JsonConvert.DeserializeObject<List<PageRawInfo>>(File.ReadAllText(jsonPath)) ?? [];
            if (pages.Count == 0)
                throw new WorkerException("ページがありません。");
            var doc = new PdfDocument();
            foreach (var raw in pages)
            {
                // The page uses the unrotated size; the rotation is applied afterwards as /Rotate,
                // so the image is drawn in unrotated coordinates.
                var page = AddBlankPage(doc, raw.WidthPt, raw.HeightPt);
                using (var gfx = XGraphics.FromPdfPage(page))
                    gfx.DrawImage(XImage.FromStream(new MemoryStream(raw.Bytes)), 0, 0, raw.WidthPt, raw.HeightPt);
                page.Rotate = NormalizeRotation(raw.Rotation);
            }
            SaveAtomic(doc, outPath);
        }

        static void TwoInOne(string srcPath, int p1, int p2, string outPath)
        {
            var src = OpenPdf(srcPath);
            // p1 may equal p2, which puts the same page twice.
            if (p1 < 1 || p2 < 1 || p1 > src.PageCount || p2 > src.PageCount)
                throw new WorkerException("指定したページがありません。");
            var (pdf, rotations) = UnrotatedCopy(src, [p1, p2]);
            // Page 1 of the form is p1 and page 2 is p2.
            var form = XPdfForm.FromStream(new MemoryStream(pdf));
            // 表示される向きの大きさ
            var sizes = new List<(double w, double h)>();
            for (int i = 0; i < 2; i++)
            {
                form.PageNumber = i + 1;
                // A quarter turn swaps width and height: 595×842 turned 90 shows as 842×595.
                sizes.Add(rotations[i] % 180 == 0 ? (form.PointWidth, form.PointHeight) : (form.PointHeight, form.PointWidth));
            }
            var doc = new PdfDocument();
            // The pages sit side by side. Width is the sum and height the larger of the two, with
            // both pages aligned at the top.
            var page = AddBlankPage(doc, sizes[0].w + sizes[1].w, Math.Max(sizes[0].h, sizes[1].h));
            using (var gfx = XGraphics.FromPdfPage(page))
            {
                double x = 0;
                for (int i = 0; i < 2; i++)
                {
                    form.PageNumber = i + 1;
                    var (w, h) = sizes[i];
                    gfx.Save();
                    // 回転前のページを /Rotate と同じく時計回りに回して、左上を (x, 0) に合わせる
                    gfx.TranslateTransform(x + (rotations[i] is 90 or 180 ? w : 0), rotations[i] is 180 or 270 ? h : 0);
                    gfx.RotateTransform(rotations[i]);
                    gfx.DrawImage(form, 0, 0, form.PointWidth, form.PointHeight);
                    gfx.Restore();
                    // The next page starts after this page's displayed width.
                    x += w;
                }
            }
            SaveAtomic(doc, outPath);
        }

        static void GetText(string srcPath, int pageNumber, string outPath)
        {
            // PdfPig opens the path directly with no password.
            using var pig = PigDocument.Open(srcPath);
            if (pageNumber < 1 || pageNumber > pig.NumberOfPages)
                throw new WorkerException($"ページ {pageNumber} がありません。");
            string text = ContentOrderTextExtractor.GetText(pig.GetPage(pageNumber));
            // Every line ending becomes \n first, then \r\n, so mixed endings come out as CRLF.
            text = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
            File.WriteAllText(outPath, text, new UTF8Encoding(false));
        }

        /// <summary>stamp が FieldName 付きテキストに付けたマーク（/Span &lt;&lt;/FieldName … /ActualText …&gt;&gt; BDC）を読む。</summary>
        static void GetTagText(string srcPath, string outPath)
        {
            using var pig = PigDocument.Open(srcPath);
            var result = new List<PdfPageTextInfo>();
            foreach (var page in pig.GetPages())
            {
                var info = new PdfPageTextInfo { PageNumber = page.Number };
                // The top level is pushed in reverse so that pops come in document order; the walk
                // is depth-first and reaches nested content.
                var stack = new Stack<UglyToad.PdfPig.Content.MarkedContentElement>(page.GetMarkedContents().Reverse());
                while (stack.Count > 0)
                {
                    var mc = stack.Pop();
                    if (mc.Properties != null && mc.Properties.TryGet(NameToken.Create(Stamp.FieldNameKey), out IToken? token))
                    {
                        // Stamp writes the value as a hex string, but a literal string is accepted
                        // too.
                        string? tag = token switch { HexToken h => h.Data, StringToken s => s.Data, _ => null };
                        if (!string.IsNullOrEmpty(tag))
                            info.Items.Add(new TagTextItem { Tag = tag, Text = mc.ActualText ?? string.Concat(mc.Letters.Select(l => l.Value)) });
                    }
                    // Children are pushed in reverse, so each one is visited before its later
                    // siblings.
                    foreach (var child in mc.Children.Reverse())
                        stack.Push(child);
                }
                result.Add(info);
            }
            WriteJson(outPath, result);
        }
    }
}
