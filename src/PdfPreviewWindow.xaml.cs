using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PDFNET
{
    /// <summary>
    /// The print preview: the pages of the saved PDF, rendered by the app's own page renderer
    /// (the worker through PageViewModel.RunLoadPdfPagesRaw), one under another.
    /// </summary>
    public partial class PdfPreviewWindow : Window
    {
        public record PreviewPage(ImageSource Image, int Rotation);

        public PdfPreviewWindow(string pdfPath)
        {
            InitializeComponent();

            // The renderer reports its own errors and then returns an empty list.
            var rawPages = new PageViewModel().RunLoadPdfPagesRaw(pdfPath, "") ?? new List<PageRawInfo>();
            var pages = new List<PreviewPage>();
            foreach (var raw in rawPages)
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = new MemoryStream(raw.Bytes);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                pages.Add(new PreviewPage(bitmap, raw.Rotation));
            }
            itemsPages.ItemsSource = pages;
        }
    }
}
