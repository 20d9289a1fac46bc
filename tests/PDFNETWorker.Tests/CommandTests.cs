/*
 * Runs each worker command in its own process with the same arguments and JSON the app uses, then
 * reads back what the app would read: the PDF through PdfPig, stdout JSON, or the JSON list and
 * PNG bytes from pdf2png. Inputs are built with the WorkerFixture helpers (and LibTiff for TIFF)
 * inside the test's temp folder. merge and makeblankpage both act on the work document WorkPdf in
 * that folder, so within one test each call builds on the pages left by the one before.
 */
using BitMiracle.LibTiff.Classic;
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Xunit;
using PdfDocument = PdfSharp.Pdf.PdfDocument;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace PDFNETWorker.Tests;

/// <summary>各コマンドを、アプリと同じ引数・JSON で起動し、アプリが読み返すものを確かめる。</summary>
public class CommandTests : WorkerFixture
{
    /// <summary>
    /// Joins the letters with no separator, so a blank or image-only page gives "", and one line
    /// "A1" gives "A1".
    /// </summary>
    static string PageText(Page page) => string.Concat(page.Letters.Select(l => l.Value));

    /// <summary>
    /// Uses the MediaBox, so a page with /Rotate 90 still reports its unrotated width and height.
    /// </summary>
    static (double, double) PageSize(Page page) => (page.MediaBox.Bounds.Width, page.MediaBox.Bounds.Height);

    [Fact]
    public void GetPageSizes_PrintsPaperSizesInPointsAsAsciiJson()
    {
        string stdout = RunOk("getpagesizes");

        // Every character below 128 means the JSON is plain ASCII.
        Assert.All(stdout, c => Assert.True(c < 128));
        var papers = JsonConvert.DeserializeObject<List<PaperInfo>>(stdout)!;
        var a4 = papers.Single(p => p.Name == "A4");
        // A4 is 210×297 mm; at 72 pt per 25.4 mm that is 595.3×841.9, so 595×842.
        Assert.Equal((595, 842), (a4.Width, a4.Height));
        Assert.Contains(papers, p => p.Name == "Letter" && p.Width == 612 && p.Height == 792);
    }

    [Fact]
    public void MergeBlankPageMerge_AppendsPagesInOrderWithTheirNumbers()
    {
        // The second page is landscape (300×200) with /Rotate 90, to check that the rotation
        // survives the merge.
        string pdf = MakePdf("a.pdf", (200, 300, 0, "A1"), (300, 200, 90, "A2"));
        string png = MakePng("b.png", 300, 150, SKColors.Blue);

        RunOk("merge", $"{pdf}?", "False");
        // The blank page comes after the two merged pages, so its reported number is 3.
        var blank = JsonConvert.DeserializeObject<WorkerResult>(RunOk("makeblankpage", "A5"))!.PageInfo.Single();
        RunOk("merge", $"{png}?", "True");

        Assert.Equal((3, 3, 0), (blank.PageNumber, blank.OriginalPageNumber, blank.Rotation));
        // A5 is 148×210 mm, which is 420×595 pt.
        Assert.Equal((420, 595), (blank.WidthPt, blank.HeightPt));
        using var doc = PigDocument.Open(WorkPdf);
        var pages = doc.GetPages().ToList();
        Assert.Equal(["A1", "A2", "", ""], pages.Select(PageText));
        Assert.Equal([0, 90, 0, 0], pages.Select(p => p.Rotation.Value));
        Assert.Equal((420, 595), PageSize(pages[2]));
        // 画像 1 枚 = 1 ページ、96 dpi の 300×150 px は 225×112.5 pt
        Assert.Equal((225, 112.5), PageSize(pages[3]));
        // The image keeps its own pixel count in the PDF; only its placed size depends on the dpi.
        var image = Assert.Single(pages[3].GetImages());
        Assert.Equal((300, 150), (image.WidthInSamples, image.HeightInSamples));
    }

    [Fact]
    public void Merge_MakesOnePagePerTiffPageAtTheSizeItsResolutionGives()
    {
        string tif = TempFile("scan.tif");
        // Two TIFF directories give two pages. Page 1: 300 px at 150 dpi is 2 in, 144 pt, and 150
        // px is 72 pt. Page 2: 254 px at 40 px/cm is 6.35 cm, 2.5 in, 180 pt, and 127 px is 90 pt.
        using (var t = Tiff.Open(tif, "w"))
        {
            // 1 ページ目: 赤 300×150 px・150 dpi、2 ページ目: 青 254×127 px・40 ピクセル/cm
            foreach (var (w, h, res, unit, rgb) in new[] { (300, 150, 150, ResUnit.INCH, new byte[] { 255, 0, 0 }), (254, 127, 40, ResUnit.CENTIMETER, new byte[] { 0, 0, 255 }) })
            {
                t.SetField(TiffTag.IMAGEWIDTH, w);
                t.SetField(TiffTag.IMAGELENGTH, h);
                t.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                t.SetField(TiffTag.BITSPERSAMPLE, 8);
                t.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                t.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                t.SetField(TiffTag.XRESOLUTION, (double)res);
                t.SetField(TiffTag.YRESOLUTION, (double)res);
                t.SetField(TiffTag.RESOLUTIONUNIT, unit);
                // One scanline of contiguous RGB: the three colour bytes repeated w times.
                var row = Enumerable.Range(0, w).SelectMany(_ => rgb).ToArray();
                for (int y = 0; y < h; y++)
                    t.WriteScanline(row, y);
                // Ends this page's directory, so the next loop pass writes the second page.
                t.WriteDirectory();
            }
        }

        RunOk("merge", $"{tif}?", "False");

        using (var doc = PigDocument.Open(WorkPdf))
            Assert.Equal([(144, 72), (180, 90)], doc.GetPages().Select(p => ((int)Math.Round(p.Width), (int)Math.Round(p.Height))));
        var pngs = Pdf2Png(WorkPdf);
        // The centre pixel of each render shows the pages kept their order and each got its own
        // image.
        Assert.Equal([SKColors.Red, SKColors.Blue], pngs.Select(p => { using var bmp = DecodePng(p.Bytes); return bmp.GetPixel(bmp.Width / 2, bmp.Height / 2); }));
    }

    [Fact]
    public void MergeAndPdf2Png_ExitWith3ForAProtectedPdf()
    {
        var doc = new PdfDocument();
        doc.AddPage();
        doc.SecuritySettings.UserPassword = "secret";
        doc.SecuritySettings.OwnerPassword = "owner";
        doc.SecurityHandler.SetEncryptionToV5();
        string pdf = TempFile("locked.pdf");
        doc.Save(pdf);

        // Exit code 3 is expected both with no password (empty after '?') and with a wrong one.
        Assert.Equal(3, Run("merge", $"{pdf}?", "False").Code);
        Assert.Equal(3, Run("pdf2png", $"{pdf}?wrong", TempFile("x.json")).Code);
        // A failed merge must leave no work document behind.
        Assert.False(File.Exists(WorkPdf));

        // 正しいパスワードなら、作業文書には暗号化なしで入る
        RunOk("merge", $"{pdf}?secret", "False");
        using var work = PigDocument.Open(WorkPdf);
        Assert.Equal(1, work.NumberOfPages);
        // pdf2png opens the work document with no password, which shows the encryption was
        // dropped.
        Assert.Single(Pdf2Png(WorkPdf));
    }

    [Fact]
    public void Pdf2Png_RendersEveryPageUnrotatedAt150Dpi()
    {
        // The second page is 300×144 with /Rotate 270, so rotated output would come out portrait.
        string pdf = MakePdf("p.pdf", (200, 300, 0, "P1"), (300, 144, 270, "P2"));

        var pages = Pdf2Png(pdf);

        Assert.Equal([1, 2], pages.Select(p => p.OriginalPageNumber));
        Assert.Equal([0, 270], pages.Select(p => p.Rotation));
        // WidthPt and HeightPt are the unrotated MediaBox sizes, not the displayed ones.
        Assert.Equal([(200.0, 300.0), (300.0, 144.0)], pages.Select(p => (p.WidthPt, p.HeightPt)));
        using var first = DecodePng(pages[0].Bytes);
        using var second = DecodePng(pages[1].Bytes);
        // At 150 dpi, 200 pt is 200/72×150 = 416.7 px and 300 pt is 625 px, so rounding either way
        // is allowed.
        Assert.InRange(first.Width, 416, 417);
        Assert.InRange(first.Height, 624, 625);
        Assert.Equal((625, 300), (second.Width, second.Height));  // 回転前の向きのまま
        // dpi 情報なし（アプリではピクセル = DIP）
        Assert.DoesNotContain("pHYs", System.Text.Encoding.Latin1.GetString(pages[0].Bytes));
    }

    [Fact]
    public void Pdf2PngThenPaging_KeepsListOrderAndRotationRoundTrip()
    {
        string src = MakePdf("src.pdf", (200, 300, 0, "P1"), (300, 200, 90, "P2"), (250, 260, 0, "P3"));
        var raws = Pdf2Png(src);
        // アプリのページ一覧: P1 を削除し、P3 を前へ移して 270 度に回す
        var list = new[] { raws[2], raws[1] }.Select((r, i) => new
        {
            PageImage = new { Width = 100, Frozen = true },  // アプリ側だけのメンバー（無視される）
            PageNumber = i + 1,
            r.OriginalPageNumber,
            Rotation = r.OriginalPageNumber == 3 ? 270 : r.Rotation,
            r.WidthPt,
            r.HeightPt,
        }).ToList();
        string json = TempFile("pages.tmp");
        File.WriteAllText(json, JsonConvert.SerializeObject(list));

        // paging takes the source PDF, the output path and the page list JSON, in that order.
        RunOk("paging", src, TempFile("out.pdf"), json);

        using (var doc = PigDocument.Open(TempFile("out.pdf")))
        {
            var pages = doc.GetPages().ToList();
            Assert.Equal(["P3", "P2"], pages.Select(PageText));
            Assert.Equal([270, 90], pages.Select(p => p.Rotation.Value));
            // The page sizes are copied from the source pages, so only order and /Rotate change.
            Assert.Equal([(250.0, 260.0), (300.0, 200.0)], pages.Select(PageSize));
        }
        Assert.Equal([270, 90], Pdf2Png(TempFile("out.pdf")).Select(p => p.Rotation));
    }

    [Fact]
    public void ImageOnly_WritesOneFullPageImagePerEntryWithoutText()
    {
        var raws = Pdf2Png(MakePdf("src.pdf", (200, 300, 0, "P1"), (300, 144, 90, "P2")));
        string json = TempFile("list.tmp");
        // The pdf2png list is passed unchanged, as the app does.
        File.WriteAllText(json, JsonConvert.SerializeObject(raws));

        RunOk("imageonly", json, TempFile("out.pdf"));

        using var doc = PigDocument.Open(TempFile("out.pdf"));
        var pages = doc.GetPages().ToList();
        Assert.Equal([0, 90], pages.Select(p => p.Rotation.Value));
        for (int i = 0; i < 2; i++)
        {
            // No letters means the text layer is gone and only the rendered image remains.
            Assert.Empty(pages[i].Letters);
            Assert.Equal((raws[i].WidthPt, raws[i].HeightPt), PageSize(pages[i]));
            var image = Assert.Single(pages[i].GetImages());
            using var png = DecodePng(raws[i].Bytes);
            Assert.Equal((png.Width, png.Height), (image.WidthInSamples, image.HeightInSamples));
            // The image spans the full page width, within 0.01 pt.
            Assert.Equal(pages[i].MediaBox.Bounds.Width, image.BoundingBox.Width, 0.01);
        }
    }

    [Fact]
    public void TwoInOne_PutsBothPagesSideBySideAtTheirOwnSize()
    {
        // Pages 1 and 3 are combined and page 2 is skipped; page 3 is 300×150 with /Rotate 90, so
        // it shows as 150×300.
        string src = MakePdf("before.pdf", (200, 300, 0, "L"), (300, 200, 0, "X"), (300, 150, 90, "R"));
        string output = TempFile("after_2in1.pdf");

        RunOk("2in1", src, "1", "3", output);

        using (var doc = PigDocument.Open(output))
        {
            var page = Assert.Single(doc.GetPages());
            // 左に 200×300、右に表示の向きで 150×300
            Assert.Equal((350, 300), PageSize(page));
            Assert.InRange(page.Letters.Single(l => l.Value == "L").BoundingBox.Centroid.X, 0, 200);
            // The right half runs from 200 to 350, the left page's width plus the rotated right
            // page's.
            Assert.InRange(page.Letters.Single(l => l.Value == "R").BoundingBox.Centroid.X, 200, 350);
        }

        // The old output is deleted first, so the check below shows the failing run wrote nothing.
        File.Delete(output);
        // Page 9 does not exist in a three-page source, so the command must fail.
        Assert.NotEqual(0, Run("2in1", src, "1", "9", output).Code);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void GetText_WritesThePageTextAsUtf8WithCrlf()
    {
        string src = MakePdf("temp.pdf", (300, 200, 0, "一行目\nsecond"), (300, 200, 0, ""));

        RunOk("gettext", src, "1", TempFile("chars.txt"));
        RunOk("gettext", src, "2", TempFile("empty.txt"));

        // The two drawn lines come back joined by CRLF; Trim drops leading and trailing whitespace
        // only.
        Assert.Equal("一行目\r\nsecond", File.ReadAllText(TempFile("chars.txt")).Trim());
        Assert.Equal("", File.ReadAllText(TempFile("empty.txt")).Trim());
    }
}
