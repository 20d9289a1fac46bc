// Stand-in for PdfiumViewer.PdfDocument (the PdfiumViewer package is not served here).
// Only what PDF.NET calls: Load, PageCount, GetPdfText, CreatePrintDocument, Dispose.
// Text comes from PdfPig; the pages to print are rendered by PDFtoImage.
using System.Drawing;
using System.Drawing.Printing;
using PDFtoImage;
using SkiaSharp;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        // The file is read once, so it is not held open (the caller deletes and rewrites temp files).
        private readonly byte[] _bytes;
        private readonly UglyToad.PdfPig.PdfDocument _pdf;

        private PdfDocument(byte[] bytes)
        {
            _bytes = bytes;
            _pdf = UglyToad.PdfPig.PdfDocument.Open(bytes);
        }

        public static PdfDocument Load(string path) => new PdfDocument(File.ReadAllBytes(path));

        public int PageCount => _pdf.NumberOfPages;

        /// <summary>Text of one page; pageIndex is 0-based (PdfPig counts pages from 1).</summary>
        public string GetPdfText(int pageIndex)
        {
            return ContentOrderTextExtractor.GetText(_pdf.GetPage(pageIndex + 1));
        }

        /// <summary>Prints every page as an image, fitted to the paper and centred.</summary>
        public PrintDocument CreatePrintDocument()
        {
            var pd = new PrintDocument();
            int pageIndex = 0;
            Image? pageImage = null;

            pd.BeginPrint += (s, e) => pageIndex = 0;
            // Rendered before each page, so the paper can follow a landscape page.
            pd.QueryPageSettings += (s, e) =>
            {
                pageImage?.Dispose();
                pageImage = RenderPage(pageIndex);
                e.PageSettings.Landscape = pageImage.Width > pageImage.Height;
            };
            pd.PrintPage += (s, e) =>
            {
                if (pageImage == null || e.Graphics == null) return;
                // The origin is the printable area's corner; move it to the paper's corner.
                e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
                Rectangle paper = e.PageBounds;
                double scale = Math.Min((double)paper.Width / pageImage.Width, (double)paper.Height / pageImage.Height);
                int w = (int)(pageImage.Width * scale);
                int h = (int)(pageImage.Height * scale);
                e.Graphics.DrawImage(pageImage, paper.X + (paper.Width - w) / 2, paper.Y + (paper.Height - h) / 2, w, h);

                pageIndex++;
                e.HasMorePages = pageIndex < PageCount;
            };
            pd.EndPrint += (s, e) =>
            {
                pageImage?.Dispose();
                pageImage = null;
            };
            return pd;
        }

        // PDFtoImage gives a SkiaSharp bitmap; it goes to System.Drawing through PNG bytes.
        private Image RenderPage(int pageIndex)
        {
            using SKBitmap bitmap = Conversion.ToImage(_bytes, pageIndex);
            using SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            // GDI+ needs the stream for the image's lifetime; a MemoryStream holds nothing else.
            return Image.FromStream(new MemoryStream(png.ToArray()));
        }

        public void Dispose()
        {
            _pdf.Dispose();
        }
    }
}
