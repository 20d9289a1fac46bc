/*
 * Base for the worker tests. Each test instance gets a fresh temp folder, handed to the worker as
 * TMPDIR, that holds every input, output and the work document, and Dispose deletes it with
 * everything in it. Run starts the worker DLL under dotnet with the given arguments and collects
 * its exit code, stdout and stderr. The helpers make the inputs (PDFs through PDFsharp, PNGs
 * through SkiaSharp, DataSet1 XML) and read pdf2png's JSON back in the shape the app uses.
 */
using System.Data;
using System.Diagnostics;
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using Xunit;

namespace PDFNETWorker.Tests;

/// <summary>
/// テストごとの一時フォルダー（ワーカーには TMPDIR として渡す）と、アプリと同じ引数でのワーカー起動。
/// テスト用の PDF・画像・DataSet XML はここで作る。
/// </summary>
public abstract class WorkerFixture : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so no two tests share this folder.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("pdfnetworker-").FullName;

    /// <summary>
    /// Sets the resolver only if none is set yet; it is process-wide and MakePdf needs it to draw
    /// text.
    /// </summary>
    static WorkerFixture() => GlobalFontSettings.FontResolver ??= new FontResolver();

    public void Dispose() => Directory.Delete(Dir, true);

    protected string TempFile(string name) => Path.Combine(Dir, name);

    /// <summary>
    /// The merge tests read this file after merge and makeblankpage, so the worker writes its work
    /// document under this name in the temp folder.
    /// </summary>
    protected string WorkPdf => TempFile("edit_temp_d.pdf");

    /// <summary>テストの出力先に置かれた PDFNETWorker.dll を別プロセスで起動する。</summary>
    protected (int Code, string Out, string Err) Run(params string[] args)
    {
        // Redirecting the output streams needs UseShellExecute off.
        var psi = new ProcessStartInfo("dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The worker assembly is referenced by the tests, so its DLL path comes from a type in it.
        psi.ArgumentList.Add(typeof(Program).Assembly.Location);
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        // Points the worker's temp location at this test's folder, with a trailing separator.
        psi.Environment["TMPDIR"] = Dir + Path.DirectorySeparatorChar;
        using var p = Process.Start(psi)!;
        // stderr is read asynchronously while stdout is read to the end; reading both one after
        // the other could block if the unread pipe filled up.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    protected string RunOk(params string[] args)
    {
        var r = Run(args);
        // On failure the message carries the exit code and stderr.
        Assert.True(r.Code == 0, $"exit {r.Code}: {r.Err}");
        return r.Out;
    }

    protected static T ReadJson<T>(string path) => JsonConvert.DeserializeObject<T>(File.ReadAllText(path))!;

    /// <summary>各ページ (幅, 高さ, /Rotate, 左上に書く文字) の PDF を作る。</summary>
    protected string MakePdf(string name, params (double W, double H, int Rotate, string Text)[] pages)
    {
        var doc = new PdfDocument();
        foreach (var (w, h, rotate, text) in pages)
        {
            var page = doc.AddPage();
            // The MediaBox from (0, 0) sets the page size in points.
            page.MediaBox = new PdfRectangle(new XPoint(0, 0), new XPoint(w, h));
            if (text != "")
            {
                using var gfx = XGraphics.FromPdfPage(page);
                var font = FontResolver.CreateFont("IPAGothic", text, 12, false, false, false);
                var lines = text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                    gfx.DrawString(lines[i], font, XBrushes.Black, 10, 20 + 16 * i);
            }
            // /Rotate is set after drawing, so the text sits in the unrotated page layout.
            page.Rotate = rotate;
        }
        doc.Save(TempFile(name));
        return TempFile(name);
    }

    /// <summary>単色の PNG（dpi 情報なし = 96 dpi 扱い）。</summary>
    protected string MakePng(string name, int w, int h, SKColor color)
    {
        using var bmp = new SKBitmap(w, h);
        bmp.Erase(color);
        File.WriteAllBytes(TempFile(name), bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        return TempFile(name);
    }

    protected static SKBitmap DecodePng(byte[] png) => SKBitmap.Decode(png);

    /// <summary>アプリの DataSet1 と同じ表・列・型の DataSet（stamp の XML 用）。</summary>
    protected static DataSet NewDataSet1()
    {
        var ds = new DataSet("DataSet1") { Namespace = "http://tempuri.org/DataSet1.xsd" };
        void Table(string name, params (string Name, Type Type)[] cols)
        {
            var t = ds.Tables.Add(name);
            foreach (var (n, type) in cols)
                t.Columns.Add(n, type);
        }
        Table("DataTableStamp", ("filename", typeof(string)), ("width", typeof(short)), ("height", typeof(short)),
            ("defaultx", typeof(short)), ("defaulty", typeof(short)), ("forecolor", typeof(int)),
            ("transparentcolor", typeof(int)), ("flgtransparent", typeof(bool)));
        Table("DataTableStampPlacement", ("ID", typeof(string)), ("filename", typeof(string)), ("Page", typeof(short)),
            ("Left", typeof(double)), ("Top", typeof(double)), ("Rotation", typeof(short)), ("zindex", typeof(int)));
        Table("DataTableTextPlacement", ("ID", typeof(string)), ("Font", typeof(string)), ("Size", typeof(double)), ("ColorARGB", typeof(int)),
            ("Text", typeof(string)), ("Left", typeof(float)), ("Top", typeof(float)), ("Style", typeof(short)),
            ("Page", typeof(short)), ("URL", typeof(string)), ("Width", typeof(double)), ("Height", typeof(double)),
            ("Rotation", typeof(short)), ("zindex", typeof(int)), ("FieldName", typeof(string)));
        Table("DataTableRectPlacement", ("ID", typeof(string)), ("Page", typeof(short)), ("Left", typeof(double)), ("Top", typeof(double)),
            ("Width", typeof(double)), ("Height", typeof(double)), ("Size", typeof(double)), ("ColorARGB", typeof(int)),
            ("Style", typeof(short)), ("Rotation", typeof(short)), ("zindex", typeof(int)), ("URL", typeof(string)));
        return ds;
    }

    /// <summary>列名と値で 1 行足す（値は列の型に変換）。</summary>
    protected static void AddRow(DataSet ds, string table, params (string Col, object Value)[] values)
    {
        var t = ds.Tables[table]!;
        var row = t.NewRow();
        foreach (var (col, value) in values)
            row[col] = Convert.ChangeType(value, t.Columns[col]!.DataType);
        t.Rows.Add(row);
    }

    /// <summary>アプリの RunEmbedStamp と同じく WriteSchema で書いて stamp を起動する。</summary>
    protected (int Code, string Out, string Err) RunStamp(string input, string output, DataSet ds, string encryptNo = "")
    {
        // A new file name for each call, so several stamp runs in one test don't overwrite each
        // other.
        string xml = TempFile(Guid.NewGuid() + ".tmp");
        // WriteSchema embeds the table schema, so the column types survive in the XML.
        ds.WriteXml(xml, XmlWriteMode.WriteSchema);
        return Run("stamp", input, output, xml, encryptNo);
    }

    /// <summary>pdf2png を起動して、アプリと同じく List&lt;PageRawInfo&gt; を読む。</summary>
    protected List<PageRawInfo> Pdf2Png(string pdf, string password = "")
    {
        string json = TempFile(Guid.NewGuid() + ".json");
        // The '?' separates the PDF path from its password, which is empty by default.
        RunOk("pdf2png", $"{pdf}?{password}", json);
        return ReadJson<List<PageRawInfo>>(json);
    }
}
