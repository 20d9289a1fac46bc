/*
 * Reads a DataSet XML of stamp, text and rectangle placements, draws them onto a PDF, optionally
 * encrypts it and saves it. Run merges the three placement tables into one per-page lookup ordered
 * by zindex. Each page is drawn through a Canvas that turns fractional centre positions into
 * XGraphics coordinates of the page's visible box. Text with a FieldName is wrapped in marked
 * content that Program.GetTagText reads back. Encryption settings are loaded before any drawing,
 * so a bad slot fails before output is written.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.UniversalAccessibility;

namespace PDFNETWorker
{
    /// <summary>
    /// stamp &lt;in&gt; &lt;out&gt; &lt;dataset.xml&gt; &lt;EncryptNo&gt;:
    /// DataSet1 の配置表（スタンプ・テキスト・矩形）を各ページに zindex 順で描き、必要なら暗号化して保存する。
    /// 座標は回転前のページで、Left/Top は中心の位置（ページ幅・高さに対する割合）。
    /// </summary>
    public static class Stamp
    {
        /// <summary>FieldName を入れるマーク付きコンテンツのプロパティ名（gettagtext が読む）</summary>
        public const string FieldNameKey = "FieldName";

        public static void Run(string inPath, string outPath, string xmlPath, string encryptNo)
        {
            // 暗号化設定は描く前に読む（読めなければ何も書かない）
            var encryption = encryptNo == "" ? null : LoadEncryptionSlot(encryptNo);
            var ds = new DataSet();
            ds.ReadXml(xmlPath);
            // Opened in Modify mode with no password.
            var doc = Program.OpenPdf(inPath, "", PdfDocumentOpenMode.Modify);

            // DataTableStamp: 登録スタンプの大きさ（ポイント）
            var stampSizes = new Dictionary<string, (double w, double h)>();
            foreach (DataRow r in Rows(ds, "DataTableStamp"))
                stampSizes.TryAdd(Str(r, "filename"), (Num(r, "width"), Num(r, "height")));

            // 3 つの表の行を合わせて、ページごとに zindex の小さい順に描く（同じ zindex は表の順）
            var items = Rows(ds, "DataTableStampPlacement").Select(r => (row: r, kind: 0))
                .Concat(Rows(ds, "DataTableTextPlacement").Select(r => (row: r, kind: 1)))
                .Concat(Rows(ds, "DataTableRectPlacement").Select(r => (row: r, kind: 2)))
                .OrderBy(x => Num(x.row, "zindex"))
                .ToLookup(x => (int)Num(x.row, "Page"));

            // Page values are truncated to int. Rows for pages beyond the document's page count
            // are never drawn.
            for (int p = 1; p <= doc.PageCount; p++)
            {
                // Pages without items are left untouched, including their /Rotate.
                if (!items.Contains(p))
                    continue;
                var page = doc.Pages[p - 1];
                // 回転前の向きで描くため、描く間だけ /Rotate を外す
                int rotate = page.Rotate;
                page.Rotate = 0;
                var canvas = new Canvas(page);
                // Disposing Gfx finishes the page content before /Rotate is restored.
                using (canvas.Gfx)
                {
                    foreach (var (row, kind) in items[p])
                    {
                        if (kind == 0) canvas.DrawStamp(row, stampSizes);
                        else if (kind == 1) canvas.DrawText(row);
                        else canvas.DrawRect(row);
                    }
                }
                page.Rotate = rotate;
            }
            if (encryption != null)
                ApplyEncryption(doc, encryption);
            Program.SaveAtomic(doc, outPath);
        }

        /// <summary>
        /// A missing table yields no rows.
        /// </summary>
        static IEnumerable<DataRow> Rows(DataSet ds, string table) =>
            ds.Tables[table]?.Rows.Cast<DataRow>() ?? [];

        /// <summary>
        /// A missing column or a DBNull gives "" here and 0 in Num. The invariant culture makes
        /// "1.5" parse the same under any locale.
        /// </summary>
        static string Str(DataRow r, string col) =>
            r.Table.Columns.Contains(col) && !r.IsNull(col) ? Convert.ToString(r[col], CultureInfo.InvariantCulture) ?? "" : "";

        static double Num(DataRow r, string col) =>
            r.Table.Columns.Contains(col) && !r.IsNull(col) ? Convert.ToDouble(r[col], CultureInfo.InvariantCulture) : 0;

        /// <summary>1 ページ分の描画先。ページ座標（左上原点・ポイント）と PDF 座標の変換を持つ。</summary>
        class Canvas
        {
            /// <summary>
            /// Static, so each image file is loaded and embedded once per run across all pages.
            /// Failed loads are cached as null and not retried.
            /// </summary>
            static readonly Dictionary<string, XImage?> images = [];
            public readonly XGraphics Gfx;
            readonly PdfPage page;
            /// <summary>
            /// offX and offY give the visible box's top-left relative to the MediaBox in y-down
            /// terms. Example: MediaBox 0,0–612,792 with CropBox 36,36–576,756 gives offX 36 and
            /// offY 36.
            /// </summary>
            readonly double w, h, offX, offY;      // 見える範囲の大きさと、XGraphics 原点からのずれ
            readonly PdfRectangle box;

            public Canvas(PdfPage page)
            {
                this.page = page;
                box = Program.PageBox(page);
                w = box.Width;
                h = box.Height;
                offX = box.X1 - page.MediaBox.X1;
                offY = page.MediaBox.Y2 - box.Y2;
                Gfx = XGraphics.FromPdfPage(page);
            }

            /// <summary>
            /// Example: Left 0.5 on a visible width of 540 with offX 36 gives X = 306.
            /// </summary>
            XPoint Center(DataRow r) => new(offX + Num(r, "Left") * w, offY + Num(r, "Top") * h);

            static XColor Color(DataRow r, double alpha = 1)
            {
                // The alpha byte of ColorARGB is ignored; alpha comes from the parameter instead.
                int c = (int)Num(r, "ColorARGB");
                return XColor.FromArgb((int)Math.Round(alpha * 255), (c >> 16) & 0xFF, (c >> 8) & 0xFF, c & 0xFF);
            }

            // 中心 c・大きさ bw×bh・回転 rot の枠を URL へのリンクにする
            void Link(string url, XPoint c, double bw, double bh, double rot)
            {
                if (string.IsNullOrWhiteSpace(url))
                    return;
                var m = new XMatrix();
                // The corners are turned around the centre the same way the content is drawn.
                m.RotateAtAppend(rot, c);
                var pts = new[] { new XPoint(c.X - bw / 2, c.Y - bh / 2), new XPoint(c.X + bw / 2, c.Y - bh / 2), new XPoint(c.X - bw / 2, c.Y + bh / 2), new XPoint(c.X + bw / 2, c.Y + bh / 2) };
                m.TransformPoints(pts);
                // XGraphics 座標（下向き）→ PDF 座標（上向き）
                double top = page.MediaBox.Y2;
                // The link is the axis-aligned bounding box of the turned corners. It is shifted
                // by MediaBox.X1 and flipped from the MediaBox top.
                var a = new XPoint(page.MediaBox.X1 + pts.Min(q => q.X), top - pts.Max(q => q.Y));
                var b = new XPoint(page.MediaBox.X1 + pts.Max(q => q.X), top - pts.Min(q => q.Y));
                page.AddWebLink(new PdfRectangle(a, b), url.Trim());
            }

            public void DrawStamp(DataRow r, Dictionary<string, (double w, double h)> sizes)
            {
                string file = Str(r, "filename");
                if (!images.TryGetValue(file, out var img))
                {
                    // 画像が無い・読めない（GDI+ の無い OS での EMF など）スタンプは飛ばす。同じ画像は 1 回だけ埋め込む
                    try { img = File.Exists(file) ? Program.LoadImage(file) : null; }
                    catch (Exception) { img = null; }
                    images[file] = img;
                }
                if (img == null)
                    return;
                // A size registered in DataTableStamp wins; otherwise the image's own size in
                // points is used.
                var (bw, bh) = sizes.TryGetValue(file, out var s) ? s : Program.ImageSizePt(file, img);
                var c = Center(r);
                Gfx.Save();
                // Rotation is around the centre, and the image is then drawn centred on it.
                Gfx.RotateAtTransform(Num(r, "Rotation"), c);
                Gfx.DrawImage(img, c.X - bw / 2, c.Y - bh / 2, bw, bh);
                Gfx.Restore();
            }

            public void DrawText(DataRow r)
            {
                string text = Str(r, "Text");
                double size = Num(r, "Size");
                if (text.Length == 0 || size <= 0)
                    return;
                // Width/Height: 1 より大きければ 96dpi 単位、1 以下ならページに対する割合
                double bw = Num(r, "Width"), bh = Num(r, "Height");
                // Example: Width 200 gives 150 pt; Width 0.25 on a width of 540 gives 135 pt.
                bw = bw > 1 ? bw * 72 / 96 : bw * w;
                bh = bh > 1 ? bh * 72 / 96 : bh * h;
                // 隠しテキストは描画モード 3（見えないが抽出できる）で、飾りなしに描く
                bool hidden = Str(r, "ID").Contains("hidetext");
                // Style bits are 1 bold, 2 italic and 4 underline; hidden text drops all of them.
                int style = hidden ? 0 : (int)Num(r, "Style");
                var font = FontResolver.CreateFont(Str(r, "Font"), text, size, (style & 1) != 0, (style & 2) != 0, (style & 4) != 0);
                var brush = new XSolidBrush(Color(r));
                var c = Center(r);
                double rot = Num(r, "Rotation");
                string field = Str(r, "FieldName");

                if (field != "")
                    Mark($"/Span <</{FieldNameKey} {Hex(field)} /ActualText {Hex(text)}>> BDC");
                Gfx.Save();
                if (hidden)
                    Mark("3 Tr");
                Gfx.RotateAtTransform(rot, c);
                // 行の高さは 1.2 × Size、ベースラインは行の中でフォントの ascent/(ascent+descent) の位置
                double lineHeight = size * 1.2;
                // Example: Size 10 gives a line height of 12; with ascent 880 and descent 120, the
                // baseline is 10.56 below the line top.
                double baseline = lineHeight * font.CellAscent / (font.CellAscent + font.CellDescent);
                // CRLF is collapsed first, so each line break of any style counts once.
                var lines = text.Replace("\r\n", "\n").Split('\n', '\r');
                for (int i = 0; i < lines.Length; i++)
                    Gfx.DrawString(lines[i], font, brush, c.X - bw / 2, c.Y - bh / 2 + i * lineHeight + baseline, XStringFormats.BaseLineLeft);
                Gfx.Restore();
                if (field != "")
                    Mark("EMC");
                // The link covers the text box, not the measured text.
                Link(Str(r, "URL"), c, bw, bh, rot);
            }

            public void DrawRect(DataRow r)
            {
                // Unlike text, Width and Height here are always fractions of the visible size.
                double bw = Num(r, "Width") * w, bh = Num(r, "Height") * h;
                // Size holds the fill opacity and Style holds the line width.
                double opacity = Num(r, "Size"), stroke = Num(r, "Style");
                var c = Center(r);
                // WPF の Rectangle と同じく線は枠の内側に収める。Size 0 は枠線だけ（不透明）
                var pen = stroke > 0 ? new XPen(Color(r, opacity > 0 ? opacity : 1), stroke) : null;
                var brush = opacity > 0 ? new XSolidBrush(Color(r, opacity)) : null;
                // The rectangle is inset by half the line width so the line's outer edge meets the
                // box. Example: bw 100 and stroke 4 give a 96-wide rectangle starting 2 in.
                var rect = new XRect(c.X - bw / 2 + stroke / 2, c.Y - bh / 2 + stroke / 2, Math.Max(bw - stroke, 0), Math.Max(bh - stroke, 0));
                if (pen != null && brush != null)
                    Gfx.DrawRectangle(pen, brush, rect);
                else if (pen != null)
                    Gfx.DrawRectangle(pen, rect);
                else if (brush != null)
                    Gfx.DrawRectangle(brush, rect);
                Link(Str(r, "URL"), c, bw, bh, 0);  // 矩形はアプリでも回転しない
            }

            // マーク付きコンテンツの演算子をそのまま書く（テキストオブジェクトの外で）
            void Mark(string op)
            {
                // Puts PDFsharp in graphics mode, closing any open text object, so the operator is
                // written outside BT/ET.
                PdfRendererExtensions.BeginGraphicMode(Gfx);
                Gfx.Internals.ContentStringBuilder!.Append(op).Append('\n');
            }

            /// <summary>
            /// UTF-16 big-endian with a byte order mark; "A" becomes "&lt;FEFF0041&gt;".
            /// </summary>
            static string Hex(string s) => "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";
        }

        /// <summary>
        /// アプリが DPAPI（現在のユーザー）で保存した暗号化設定のスロットを読む。
        /// DPAPI は Windows 専用なので、それ以外では失敗する。
        /// </summary>
        static PdfEncryptionSettings LoadEncryptionSlot(string encryptNo)
        {
            if (!OperatingSystem.IsWindows())
                throw new WorkerException("暗号化設定を読めません（DPAPI は Windows でのみ使えます）。");
            // Slots are 0-based, while the error message shows slot + 1.
            if (!int.TryParse(encryptNo, out int slot) || slot < 0)
                throw new WorkerException($"暗号化設定の番号が不正です: {encryptNo}");
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PDFNET_Encrypt_settings.json");
            if (!File.Exists(path))
                throw new WorkerException("暗号化設定がありません。");
            // Unprotect works only for the Windows user who protected the file and throws for
            // anyone else.
            byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            var list = JsonConvert.DeserializeObject<List<PdfEncryptionSettings>>(Encoding.UTF8.GetString(json)) ?? [];
            return slot < list.Count ? list[slot] : throw new WorkerException($"暗号化設定 {slot + 1} がありません。");
        }

        /// <summary>暗号化設定 1 スロット分（パスワード・権限・方式）を文書に設定する。</summary>
        public static void ApplyEncryption(PdfDocument doc, PdfEncryptionSettings s)
        {
            var sec = doc.SecuritySettings;
            sec.UserPassword = s.UserPassword ?? "";
            sec.OwnerPassword = s.OwnerPassword ?? "";
            // EncryptionType 2 selects V4 with AES; any other value selects V5.
            if (s.EncryptionType == 2)
                doc.SecurityHandler.SetEncryptionToV4UsingAES();
            else
                doc.SecurityHandler.SetEncryptionToV5();
            bool print = (s.Permissions & 4) != 0, modify = (s.Permissions & 8) != 0;
            bool copy = (s.Permissions & 16) != 0, annotate = (s.Permissions & 32) != 0;
            // Each permission bit sets two PDFsharp flags: print covers full-quality print, modify
            // covers assembly, and annotate covers form filling.
            sec.PermitPrint = print;
            sec.PermitFullQualityPrint = print;
            sec.PermitModifyDocument = modify;
            sec.PermitAssembleDocument = modify;
            sec.PermitExtractContent = copy;
            sec.PermitAnnotations = annotate;
            sec.PermitFormsFill = annotate;
        }
    }
}
