/*
 * Fills the app's DataSet1 placement tables, writes them as XML with their schema and runs stamp
 * on them, then checks the output PDF with PdfPig (letter and image positions, link annotations),
 * through gettagtext and gettext, and through pdf2png pixels. Positions in the tables are
 * fractions of page width and height measured from the top-left, while PdfPig measures from the
 * bottom-left, so each expected centre is derived by flipping Top. The encryption test calls
 * Stamp.ApplyEncryption in this process directly and then runs stamp with a slot number.
 */
using System.Text;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using UglyToad.PdfPig;
using Xunit;
using PdfDocument = PdfSharp.Pdf.PdfDocument;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace PDFNETWorker.Tests;

/// <summary>stamp（DataSet1 の配置表を描く）と、その結果を読む gettagtext・暗号化スロット。</summary>
public class StampTests : WorkerFixture
{
    [Fact]
    public void Stamp_DrawsEachRowCentredAtLeftTopInZindexOrder()
    {
        // Two 400×300 pages; the second has /Rotate 90, so placements there are checked in its
        // unrotated layout.
        string src = MakePdf("doc.pdf.paging", (400, 300, 0, ""), (400, 300, 90, ""));
        string free = MakePng("free.png", 40, 20, SKColors.Blue);        // 96 dpi → 30×15 pt
        string registered = MakePng("reg.png", 10, 10, SKColors.Blue);   // 登録サイズ 60×40 pt
        var ds = NewDataSet1();
        AddRow(ds, "DataTableStamp", ("filename", registered), ("width", 60), ("height", 40));
        // Left 0.25 and Top 0.5 on a 400×300 page put the text centre at x 100 and y 300 − 150 =
        // 150 from the bottom.
        AddRow(ds, "DataTableTextPlacement", ("ID", "t1"), ("Font", "IPAGothic"), ("Size", 20), ("ColorARGB", 0xFF0000), ("Text", "日本語"),
            ("Left", 0.25), ("Top", 0.5), ("Style", 0), ("Page", 1), ("URL", "https://example.com/"),
            ("Width", 80), ("Height", 32), ("Rotation", 0), ("zindex", 1));
        // Left 0.75 and Top 0.25 give a centre of (300, 300 − 75) = (300, 225).
        AddRow(ds, "DataTableStampPlacement", ("ID", "s1"), ("filename", free), ("Page", 1), ("Left", 0.75), ("Top", 0.25), ("Rotation", 0), ("zindex", 2));
        // Left 0.75 and Top 0.75 give a centre of (300, 75), drawn at the 60×40 size registered
        // for this file.
        AddRow(ds, "DataTableStampPlacement", ("ID", "s2"), ("filename", registered), ("Page", 1), ("Left", 0.75), ("Top", 0.75), ("Rotation", 0), ("zindex", 3));
        // gone.png is never created, so this row must be skipped without failing the command.
        AddRow(ds, "DataTableStampPlacement", ("ID", "s3"), ("filename", TempFile("gone.png")), ("Page", 1), ("Left", 0.5), ("Top", 0.5), ("Rotation", 0), ("zindex", 4));
        // 2 ページ目（/Rotate 90、回転前の向きで置く）: 左は赤い矩形が上、右は青いスタンプが上
        foreach (var (left, rectZ, stampZ) in new[] { (0.25, 2, 1), (0.75, 3, 4) })
        {
            // Rect Width and Height are fractions of the page. On the left the rectangle's zindex
            // is higher than the stamp's, and on the right it is lower, so each side's top colour
            // shows the drawing order.
            AddRow(ds, "DataTableRectPlacement", ("ID", $"r{rectZ}"), ("Page", 2), ("Left", left), ("Top", 0.5), ("Width", 0.2), ("Height", 0.2),
                ("Size", 1), ("ColorARGB", 0xFF0000), ("Style", 0), ("Rotation", 0), ("zindex", rectZ));
            AddRow(ds, "DataTableStampPlacement", ("ID", $"s{stampZ}"), ("filename", registered), ("Page", 2), ("Left", left), ("Top", 0.5), ("Rotation", -90), ("zindex", stampZ));
        }
        string output = TempFile("doc.pdf");

        Assert.Equal(0, RunStamp(src, output, ds).Code);

        using (var doc = PigDocument.Open(output))
        {
            var page = doc.GetPage(1);
            // 配置のあるページも、見える範囲は元のページのまま（空の CropBox を書かない）
            Assert.Equal((400, 300), (page.Width, page.Height));
            // テキストの中心が (Left×幅, Top×高さ)（PDF 座標は下から）
            var letters = page.Letters;
            Assert.Equal("日本語", string.Concat(letters.Select(l => l.Value)));
            double cx = (letters.Min(l => l.BoundingBox.Left) + letters.Max(l => l.BoundingBox.Right)) / 2;
            double cy = (letters.Min(l => l.BoundingBox.Bottom) + letters.Max(l => l.BoundingBox.Top)) / 2;
            // The x tolerance is 2 pt and the y tolerance 4 pt, since glyph boxes do not sit
            // evenly around the text centre.
            Assert.Equal(100, cx, 2.0);
            Assert.Equal(150, cy, 4.0);
            var link = Assert.Single(page.GetAnnotations());
            // The link is 60×24 pt, that is the row's Width 80 and Height 32 times 0.75, centred
            // on (100, 150): 70 to 130 across and 138 to 162 up.
            Assert.Equal((70, 138, 130, 162), ((int)Math.Round(link.Rectangle.Left), (int)Math.Round(link.Rectangle.Bottom), (int)Math.Round(link.Rectangle.Right), (int)Math.Round(link.Rectangle.Top)));
            // スタンプ: 登録なしは画像のピクセルから、登録ありは DataTableStamp の大きさ。無いファイルは飛ばす
            var images = page.GetImages().OrderByDescending(i => i.BoundingBox.Top).ToList();
            // Only two images, since the s3 row's missing file is skipped.
            Assert.Equal(2, images.Count);
            Assert.Equal((300, 225, 30, 15), Box(images[0].BoundingBox));
            Assert.Equal((300, 75, 60, 40), Box(images[1].BoundingBox));
            Assert.Equal(90, doc.GetPage(2).Rotation.Value);
        }

        // Renders page 2 in its unrotated layout, so x runs along the page's own 400 pt width.
        var rendered = Pdf2Png(output)[1];
        Assert.Equal(90, rendered.Rotation);
        using var bmp = DecodePng(rendered.Bytes);
        // A quarter of the way across, the red rectangle must cover the stamp; three quarters
        // across, the blue stamp must cover the rectangle.
        Assert.Equal(SKColors.Red, bmp.GetPixel(bmp.Width / 4, bmp.Height / 2));
        Assert.Equal(SKColors.Blue, bmp.GetPixel(bmp.Width * 3 / 4, bmp.Height / 2));
    }

    /// <summary>
    /// Rounds the centre and size to whole points, so the expected values can be written as
    /// integers.
    /// </summary>
    static (int, int, int, int) Box(UglyToad.PdfPig.Core.PdfRectangle r) =>
        ((int)Math.Round(r.Centroid.X), (int)Math.Round(r.Centroid.Y), (int)Math.Round(r.Width), (int)Math.Round(r.Height));

    [Fact]
    public void Stamp_HiddenTextStaysExtractableAndFieldNamesComeBackFromGetTagText()
    {
        string src = MakePdf("temp.pdf.paging", (300, 200, 0, ""), (300, 200, 0, ""), (300, 200, 0, ""));
        var ds = NewDataSet1();
        // A text row with no FieldName must not appear in the gettagtext output, and black with
        // Top and Left 0 would show at the top-left if it were drawn.
        AddRow(ds, "DataTableTextPlacement", ("ID", "hidetext_P1"), ("Font", "Meiryo"), ("Size", 13.33), ("ColorARGB", 0), ("Text", "隠しテキスト"),
            ("Left", 0), ("Top", 0), ("Style", 0), ("Page", 1), ("Width", 0), ("Height", 0), ("Rotation", 0), ("zindex", 0));
        AddRow(ds, "DataTableTextPlacement", ("ID", "f1"), ("Font", "Meiryo"), ("Size", 12), ("ColorARGB", 0), ("Text", "山田\r\n太郎"),
            ("Left", 0.5), ("Top", 0.5), ("Style", 5), ("Page", 1), ("Width", 60), ("Height", 40), ("Rotation", 0), ("zindex", 1), ("FieldName", "name1"));
        // A rotated field on page 2 should still come back by its FieldName.
        AddRow(ds, "DataTableTextPlacement", ("ID", "f2"), ("Font", "Meiryo"), ("Size", 12), ("ColorARGB", 0x0000FF), ("Text", "ABC"),
            ("Left", 0.5), ("Top", 0.5), ("Style", 2), ("Page", 2), ("Width", 40), ("Height", 20), ("Rotation", 30), ("zindex", 1), ("FieldName", "code_1"));
        string output = TempFile("temp.pdf");
        Assert.Equal(0, RunStamp(src, output, ds).Code);

        RunOk("gettagtext", output, TempFile("chars.json"));
        RunOk("gettext", output, "1", TempFile("chars.txt"));

        var tags = ReadJson<List<PdfPageTextInfo>>(TempFile("chars.json"));
        // There is one entry for each page, including page 3, which has no field rows.
        Assert.Equal([1, 2, 3], tags.Select(t => t.PageNumber));
        // The text comes back with its CRLF as stored in the row.
        Assert.Equal([("name1", "山田\r\n太郎")], tags[0].Items.Select(i => (i.Tag, i.Text)));
        Assert.Equal([("code_1", "ABC")], tags[1].Items.Select(i => (i.Tag, i.Text)));
        Assert.NotNull(tags[2].Items);
        // A page without fields gives an empty list, not null.
        Assert.Empty(tags[2].Items);
        // 隠しテキストは抽出できるが、描かれない（左上は白のまま）
        Assert.Contains("隠しテキスト", File.ReadAllText(TempFile("chars.txt")));
        using var bmp = DecodePng(Pdf2Png(output)[0].Bytes);
        // Sampling every second pixel of the top-left 200×40 px covers 96×19.2 pt at the 150 dpi
        // render.
        for (int x = 0; x < 200; x += 2)
            for (int y = 0; y < 40; y += 2)
                Assert.Equal(SKColors.White, bmp.GetPixel(x, y));
    }

    [Fact]
    public void EncryptionSlot_MakesAPdfThatOpensOnlyWithItsPasswordAndKeepsItsPermissions()
    {
        // EncryptionType 2 must write /AESV2 into the file and type 3 /AESV3.
        foreach (var (type, cipher) in new[] { (2, "/AESV2"), (3, "/AESV3") })
        {
            var doc = new PdfDocument();
            doc.AddPage();
            // In the PDF permission bits, 4 is print and 16 is content extraction, so of the four
            // flags read back only those two may be granted.
            Stamp.ApplyEncryption(doc, new PdfEncryptionSettings { Name = "slot", UserPassword = "user", OwnerPassword = "owner", Permissions = 4 | 16, EncryptionType = type });
            string path = TempFile($"enc{type}.pdf");
            doc.Save(path);

            Assert.Contains(cipher, Encoding.Latin1.GetString(File.ReadAllBytes(path)));
            // Opening without a password must fail, so the user password is really required.
            Assert.ThrowsAny<Exception>(() => PigDocument.Open(path).Dispose());
            using (var pig = PigDocument.Open(path, new ParsingOptions { Password = "user" }))
                Assert.Equal(1, pig.NumberOfPages);
            // Import mode with the user password is enough to read the permission flags back.
            var sec = PdfReader.Open(path, "user", PdfDocumentOpenMode.Import).SecuritySettings;
            Assert.Equal((true, true, false, false), (sec.PermitPrint, sec.PermitExtractContent, sec.PermitModifyDocument, sec.PermitAnnotations));
        }

        // DPAPI の無い環境（Linux）では、スロット指定の stamp は短いメッセージで失敗し、何も書かない
        if (OperatingSystem.IsWindows())
            return;
        // "0" is passed as the encryption slot number; on other platforms this must exit with 1,
        // name DPAPI in stderr and write no output file.
        var r = RunStamp(MakePdf("in.pdf", (100, 100, 0, "")), TempFile("out.pdf"), NewDataSet1(), "0");
        Assert.Equal(1, r.Code);
        Assert.Contains("DPAPI", r.Err);
        Assert.False(File.Exists(TempFile("out.pdf")));
    }
}
