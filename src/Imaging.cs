using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PDFNET
{
    public static class Imaging
    {
        /// <summary>
        /// スタンプ画像を読み込む（png, jpg, jpeg, bmp, gif, emf, wmf）。読めないときは null。
        /// ファイルをロックしないよう OnLoad で読み切る。
        /// </summary>
        public static ImageSource? LoadStampImage(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                using var ms = new MemoryStream();
                string ext = Path.GetExtension(path).ToLower();
                if (ext == ".emf" || ext == ".wmf")
                {
                    // メタファイルは WIC で読めないので System.Drawing で PNG にする
                    using var meta = new System.Drawing.Imaging.Metafile(path);
                    using var bmp = new System.Drawing.Bitmap(meta.Width, meta.Height);
                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                    {
                        g.DrawImage(meta, 0, 0, meta.Width, meta.Height);
                    }
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                }
                else
                {
                    using var fs = File.OpenRead(path);
                    fs.CopyTo(ms);
                }
                // The stream must be rewound after writing, or BitmapImage would start reading at
                // the end and find no data.
                ms.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                // OnLoad has already decoded the whole image, so ms can be disposed on return.
                // Freeze makes the image usable from other threads.
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }
    }
}
