/*
 * Places stamps, rectangles and text blocks on the overlay canvas, and handles choosing, ordering
 * and deleting them. Each placed element goes through the same steps: its GUID goes in Tag, focus
 * and right-click handlers are hooked, it gets a Z-index, it is added to canvasOverlay, and it
 * gets a TransformGroup that ends in a TranslateTransform before EnableDrag is called. Choosing a
 * stamp cancels the current mode and shows a half-transparent floating preview sized through
 * pt2px, which depends on the canvasGrid size that UpdatePageScale sets. Clipboard images are
 * written to tempStampPath as PNG, from a bitmap or from an enhanced metafile.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
namespace PDFNET
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Adds a stamp image whose top-left corner is at (leftPx, topPx), rotated by Rotation
        /// degrees about its own centre.
        /// </summary>
        void setStampToCanvasOL(ImageSource imageSrc,double widthPx,double heightPx,double leftPx,double topPx,string guidStr,int Rotation,int _zindex) {

            var img = new Image
            {
                Source = imageSrc,
                Width = widthPx,
                Height = heightPx,
                
            };
            Canvas.SetLeft(img, leftPx); // ← changeStamp時に更新される
            Canvas.SetTop(img, topPx);
            img.Tag = guidStr;
            img.Focusable = true;
            // Getting focus selects the element and losing it clears the adorners, so the
            // selection handles follow keyboard focus.
            img.GotFocus += (s, e) =>
            {
                SelectElement((UIElement)s);
                e.Handled = true;
            };
            img.MouseRightButtonUp += Element_MouseRightButtonUp;
            img.LostFocus += (s, e) =>
            {
                ClearAllAdorners();
            };
            Panel.SetZIndex(img, _zindex);
            canvasOverlay.Children.Add(img);
            // The rotation comes first and the translation last, so a shift set on the
            // TranslateTransform moves the image in canvas space and is not rotated.
            var transformGroup = new TransformGroup();
            var rotateTransform = new RotateTransform(Rotation);
            rotateTransform.CenterX = img.Width / 2;
            rotateTransform.CenterY = img.Height / 2;
            transformGroup.Children.Add(rotateTransform);
            TranslateTransform translateTransform = new TranslateTransform  { X = 0, Y = 0 };
            transformGroup.Children.Add(translateTransform);
            img.RenderTransform = transformGroup;
            EnableDrag(img); // ドラッグ機能

        }

        /// <summary>
        /// The Rectangle arrives already sized, because the rotation centre is read from rect.Width
        /// and rect.Height.
        /// </summary>
        void setRectangleToCanvasOL(Rectangle rect, 
            double leftPx, 
            double topPx, string guidStr,int Rotation, int _zindex) {
            
            rect.Tag = guidStr;
            rect.GotFocus += (s, e) =>
            {
                SelectElement((UIElement)s);
                e.Handled = true;
            };
            rect.LostFocus += (s, e) =>
            {
                ClearAllAdorners();
            };
            rect.MouseRightButtonUp += Element_MouseRightButtonUp;

            Canvas.SetLeft(rect, leftPx);
            Canvas.SetTop(rect, topPx);

            Panel.SetZIndex(rect, _zindex);
            canvasOverlay.Children.Add(rect);
            // Same transform layout as stamps: rotation about the centre, then a
            // TranslateTransform at the end of the group.
            var transformGroup = new TransformGroup();
            var rotateTransform = new RotateTransform(0);
            rotateTransform.CenterX = rect.Width / 2;
            rotateTransform.CenterY = rect.Height / 2;
            transformGroup.Children.Add(rotateTransform);
            TranslateTransform translateTransform = new TranslateTransform { X = 0, Y = 0 };
            transformGroup.Children.Add(translateTransform);
            rect.RenderTransform = transformGroup;

            EnableDrag(rect); // ドラッグ機能

        }
        /// <summary>
        /// Here leftPx and topPx are the text block's centre; half the width and height is taken
        /// off to get the top-left corner. For example, centre (200, 100) and size 80×20 give a
        /// corner at (160, 90).
        /// </summary>
        void setTextblockToCanvasOL(TextBlock tb, double widthPx, double heightPx,
            double leftPx, double topPx, string guidStr, int Rotation, int _zindex)
        {
            Canvas.SetLeft(tb, leftPx - (widthPx / 2f)); // ← changeStamp時に更新される
            Canvas.SetTop(tb, topPx - (heightPx / 2f));
            tb.Tag = guidStr;
            tb.Focusable = true;
            tb.GotFocus += (s, e) =>
            {
                SelectElement((UIElement)s);
                e.Handled = true;
            };
            tb.MouseDown += (s, e) => {
                ; 
            };
            tb.MouseRightButtonUp += Element_MouseRightButtonUp;
            tb.LostFocus += (s, e) =>
            {
                ClearAllAdorners();
            };
            Panel.SetZIndex(tb, _zindex);
            canvasOverlay.Children.Add(tb);
            var transformGroup = new TransformGroup();
            var rotateTransform = new RotateTransform(Rotation);
            rotateTransform.CenterX = widthPx / 2;
            rotateTransform.CenterY = heightPx / 2;
            transformGroup.Children.Add(rotateTransform);
            // The scale combines the current zoom with the monitor DPI factor, both about the
            // block's centre. For example, zoom 0.5 at 150% DPI gives 0.75. The TranslateTransform
            // stays last so a shift is not scaled or rotated.
            var dpiInfo = VisualTreeHelper.GetDpi(tb);
            var scaleTransform = new ScaleTransform(viewModel.Zoom * dpiInfo.DpiScaleX, viewModel.Zoom * dpiInfo.DpiScaleY, widthPx / 2, heightPx / 2);
            transformGroup.Children.Add(scaleTransform);
            TranslateTransform translateTransform = new TranslateTransform { X = 0, Y = 0 };
            transformGroup.Children.Add(translateTransform);
            tb.RenderTransform = transformGroup;
            EnableDrag(tb); // ドラッグ機能

        }
        /// <summary>
        /// The clicked element is added to the selection first, so the menu acts on the whole
        /// selection. Handled stops the click from bubbling up to the canvas.
        /// </summary>
        private void Element_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var element = (UIElement)sender;
            AddToSelection((System.Windows.FrameworkElement)element);
            if (selectedElements.Count == 0)
                return;
            var contextMenu = new ContextMenu();

            var bringToFront = new MenuItem { Header = "前面へ" };
            bringToFront.Click += (s, ev) => BringToFront(selectedElements);
            var sendToBack = new MenuItem { Header = "背面へ" };
            sendToBack.Click += (s, ev) => SendToBack(selectedElements);
            var delete = new MenuItem { Header = "削除" };
            delete.Click += (s, ev) => DeleteElement(selectedElements);

            contextMenu.Items.Add(bringToFront);
            contextMenu.Items.Add(sendToBack);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(delete);

            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            contextMenu.IsOpen = true;

            e.Handled = true;
        }
        /// <summary>
        /// Each element is moved to the end of the children and given a Z-index one higher than the
        /// shared zindex counter, so every call puts it above all earlier ones.
        /// </summary>
        void BringToFront(List<System.Windows.FrameworkElement> elements)
        {
            foreach (var el in elements) {

                canvasOverlay.Children.Remove(el);
                zindex += 1;
                canvasOverlay.Children.Add(el);
                changeZindex(el, zindex);
            }
        }
        /// <summary>
        /// The element gets the current lowest Z-index, which can equal another element's. Moving
        /// it to index 0 of the children still draws it behind, because WPF draws elements with
        /// equal ZIndex in child order.
        /// </summary>
        void SendToBack(List<System.Windows.FrameworkElement> elements)
        {
            foreach (var el in elements)
            {
                int value = minOrder();
                canvasOverlay.Children.Remove(el);
                canvasOverlay.Children.Insert(0, el);
                changeZindex(el, value);
            }
        }
        /// <summary>
        /// Loops over a copy, so the loop still works if removing an object changes the list that
        /// was passed in.
        /// </summary>
        void DeleteElement(List<System.Windows.FrameworkElement> elements)
        {
            foreach (var el in elements.ToList())
            {
                removeObject(el);
            }
        }
        /// <summary>
        /// Returns the lowest zindex among stamp, text and rectangle placement rows. A value that
        /// fails to parse counts as 0. With no rows at all the result is the 1000000 starting
        /// value.
        /// </summary>
        int minOrder()
        {
            int minOrder = 1000000;
            foreach (DataRow r in viewModel.dataSet1.DataTableStampPlacement.Rows) {
                int _zindex = 0;
                int.TryParse(r["zindex"].ToString(), out _zindex);
                if (_zindex < minOrder)
                    minOrder = _zindex;
            }
            foreach (DataRow r in viewModel.dataSet1.DataTableTextPlacement.Rows)
            {
                int _zindex = 0;
                int.TryParse(r["zindex"].ToString(), out _zindex);
                if (_zindex < minOrder)
                    minOrder = _zindex;
            }
            foreach (DataRow r in viewModel.dataSet1.DataTableRectPlacement.Rows)
            {
                int _zindex = 0;
                int.TryParse(r["zindex"].ToString(), out _zindex);
                if (_zindex < minOrder)
                    minOrder = _zindex;
            }
            return minOrder;
        }
        /// <summary>
        /// Removes any floating preview for the active mode and resets the cursor, then returns to
        /// None mode. The Stamp methods call this first so that only one preview is on the canvas.
        /// </summary>
        void CurrnetMode_Cancel()
        {

            switch (viewModel.CurrentMode)
            {
                case CanvasMode.Stamp:
                    canvasOverlay.Children.Remove(floatingStamp);
                    floatingStamp = null;
                    Mouse.OverrideCursor = null;
                    break;
                case CanvasMode.DrawText:
                    canvasOverlay.Children.Remove(floatingStampText);
                    floatingStampText = null;
                    Mouse.OverrideCursor = null;
                    break;
                case CanvasMode.DrawRectangle:
                    break;
            }
            viewModel.CurrentMode = CanvasMode.None;
        }
        /// <summary>
        /// A bitmap on the clipboard takes priority. An enhanced metafile is used only when no
        /// image is there.
        /// </summary>
        void saveClipBoard2temp()
        {
            if (Clipboard.ContainsImage())
            {
                // 24 ビットなどの画像も 1 ピクセル 4 バイト（Bgra32）にそろえてから読む
                BitmapSource src = new FormatConvertedBitmap(Clipboard.GetImage(), PixelFormats.Bgra32, null, 0);
                // After the Bgra32 conversion BitsPerPixel/8 is 4, so a 100-pixel-wide image has a
                // stride of 400 bytes and the buffer holds height × 400 bytes.
                int width = src.PixelWidth;
                int height = src.PixelHeight;
                int stride = width * (src.Format.BitsPerPixel / 8);
                byte[] pixels = new byte[height * stride];
                src.CopyPixels(pixels, stride, 0);

                // 白 → 透過
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    byte b = pixels[i];     // B
                    byte g = pixels[i + 1]; // G
                    byte r = pixels[i + 2]; // R

                    // 白ピクセルを透過にする判定（完全な白のみ）
                    if (r == 255 && g == 255 && b == 255)
                    {
                        pixels[i + 3] = 0; // Alpha = 0 → 完全に透明
                    }
                    else
                    {
                        // Every pixel that is not pure white is made fully opaque, so any partial
                        // transparency in the source is lost.
                        pixels[i + 3] = 255; // 明示的に不透明化
                    }
                }

                // 新しいビットマップを再構成
                var newBmp = new WriteableBitmap(width, height, src.DpiX, src.DpiY, PixelFormats.Bgra32, null);
                // The pixels are written as Bgra32 with the stride taken from the source, which
                // was converted to Bgra32 above, so the layout is 4 bytes per pixel.
                newBmp.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);

                // FileMode.Create overwrites the PNG left by an earlier clipboard stamp.
                using (var fileStream = new FileStream(tempStampPath, FileMode.Create))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(newBmp));
                    encoder.Save(fileStream);
                }
                return;

            }
            if (Clipboard.GetDataObject().GetDataPresent(DataFormats.EnhancedMetafile))
            {
                // エンハンスド メタファイルを保存する場合
                saveClipBoard();
            }
        }
        /// <summary>
        /// Renders the clipboard's enhanced metafile into a bitmap and saves it to tempStampPath.
        /// If the clipboard can't be opened or holds no metafile, nothing is written.
        /// </summary>
        void saveClipBoard() {
            IntPtr hEmf = IntPtr.Zero;
            if (OpenClipboard(IntPtr.Zero))
            {
                // The clipboard owns the handle that GetClipboardData returns. Copying it gives a
                // handle that stays valid after CloseClipboard, and this method deletes that copy
                // at the end.
                hEmf = CopyEnhMetaFile(GetClipboardData(CF_ENHMETAFILE), null);
                CloseClipboard();
            }
            if (hEmf == IntPtr.Zero)
                return;
            // ENHMETAFILE のヘッダ情報を取得
            uint headerSize = GetEnhMetaFileHeader(hEmf, 0, IntPtr.Zero);
            // First call with a null buffer asks for the header size; the second call fills the
            // buffer that was allocated for it.
            IntPtr buffer = Marshal.AllocHGlobal((int)headerSize);
            GetEnhMetaFileHeader(hEmf, headerSize, buffer);
            ENHMETAHEADER header = Marshal.PtrToStructure<ENHMETAHEADER>(buffer);
            Marshal.FreeHGlobal(buffer);

            // メタファイルのサイズを取得
            double widthMm = (header.rclFrame.right - header.rclFrame.left) / 100.0;
            double heightMm = (header.rclFrame.bottom - header.rclFrame.top) / 100.0;
            double deviceDpiX = header.szlDevice.cx / (header.szlMillimeters.cx / 25.4);
            double deviceDpiY = header.szlDevice.cy / (header.szlMillimeters.cy / 25.4);
            int pixelWidth = (int)((widthMm / 25.4) * deviceDpiX);
            int pixelHeight = (int)((heightMm / 25.4) * deviceDpiY);
            using (var bitmap = new System.Drawing.Bitmap(pixelWidth, pixelHeight))
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
            {
                // PlayEnhMetaFile needs a GDI device context. The HDC is released before
                // bitmap.Save so GDI+ can use the bitmap again.
                IntPtr hdc = g.GetHdc();
                RECT rect = new RECT { left = 0, top = 0, right = pixelWidth, bottom = pixelHeight };
                PlayEnhMetaFile(hdc, hEmf, ref rect); // メタファイルをビットマップに描画
                g.ReleaseHdc(hdc);

                // PNG ファイルとして保存
                bitmap.Save(tempStampPath);
            }
            // コピーしたメタファイルのハンドルを解放する
            DeleteEnhMetaFile(hEmf);
        }
        /// <summary>
        /// Enters stamp mode with a clipboard image. A matching DataTableStamp row gives its size
        /// in points; without one, the size comes from the image's pixels and resolution.
        /// </summary>
        void SelectClipBoardStamp(string path)
        {
            if (DataContext is mainViewModel vm)
            {
                if (viewModel.PageVM.SelectedPage == null)
                {
                    MessageBox.Show("先にページを選択してください。");
                    return;
                }
                CurrnetMode_Cancel();
                var img = Imaging.LoadStampImage(path);
                if (img == null) return;
                double width = 0, height = 0;
                // DataTableStamp 内の filename と一致するピッタリの行を検索
                var matchedRow = vm.dataSet1.DataTableStamp.Rows
                    .Cast<System.Data.DataRow>()
                    .FirstOrDefault(r => r["filename"].ToString() == path);
                if (matchedRow != null)
                {
                    // ポイント値はDataRow["width"]、DataRow["height"]
                    short wpoint = (short)matchedRow["width"];
                    short hpoint = (short)matchedRow["height"];
                    // px換算
                    width = wpoint * pt2px();
                    height = hpoint * pt2px();
                } else
                {
                    using (var dimg = System.Drawing.Image.FromFile(path))
                    {
                        // Pixels × 72 / DPI gives points, and pt2px turns those into canvas
                        // pixels. For example, 300 px at 150 DPI is 144 pt; at a scale of 2 that
                        // is 288 px.
                        width = dimg.Width * 72 / dimg.HorizontalResolution * pt2px();
                        height = dimg.Height * 72 / dimg.VerticalResolution * pt2px();
                    }
                }

                viewModel.CurrentMode = CanvasMode.Stamp;
                // The preview is half transparent and ignores hit testing, so mouse clicks reach
                // the canvas under it.
                floatingStamp = new System.Windows.Controls.Image
                {
                    Source = img,
                    Width = width,
                    Height = height,
                    Opacity = 0.5,
                    IsHitTestVisible = false
                };

              // The preview is turned by the negative page rotation about its centre.
              floatingStamp.RenderTransform = new RotateTransform(-viewModel.PageVM.SelectedPage.Rotation, width / 2, height / 2);
                canvasOverlay.Children.Add(floatingStamp);
                vm.SelectedStampPath = path;
            }
        }

        /// <summary>
        /// Same as SelectClipBoardStamp, except that without a matching row the size is the loaded
        /// image's own Width and Height in device-independent units.
        /// </summary>
        void SelectStamp(string path)
        {
            if (DataContext is mainViewModel vm)
            {
                if (viewModel.PageVM.SelectedPage==null)
                {
                    MessageBox.Show("先にページを選択してください。");
                    return;
                }
                CurrnetMode_Cancel();
                var img = Imaging.LoadStampImage(path);
                if (img == null) return;
                double width = img==null?0:img.Width;
                double height = img == null ? 0 : img.Height;
                // DataTableStamp 内の filename と一致するピッタリの行を検索
                var matchedRow = vm.dataSet1.DataTableStamp.Rows
                    .Cast<System.Data.DataRow>()
                    .FirstOrDefault(r => r["filename"].ToString() == path);
                if (matchedRow != null)
                {
                    // ポイント値はDataRow["width"]、DataRow["height"]
                    short wpoint = (short)matchedRow["width"];
                    short hpoint = (short)matchedRow["height"];
                    // px換算
                    width = wpoint * pt2px();
                    height = hpoint * pt2px();
                }
                viewModel.CurrentMode = CanvasMode.Stamp;
                floatingStamp = new System.Windows.Controls.Image
                {
                    Source = img,
                    Width = width,
                    Height = height,
                    Opacity = 0.5,
                    IsHitTestVisible = false
                };

                floatingStamp.RenderTransform = new RotateTransform(-viewModel.PageVM.SelectedPage.Rotation, width / 2, height / 2);
                canvasOverlay.Children.Add(floatingStamp);
                vm.SelectedStampPath = path;
            }
        }
        /// <summary>
        /// Gives canvas pixels per PDF point: the longer side of canvasGrid over the page's longer
        /// side. For example, a 1000-wide grid and a 612×792 pt page give about 1.263. It returns 0
        /// when no page is selected, so stamp sizes then come out as 0.
        /// </summary>
        private double pt2px()
        {
            double scale = 0;
            if (DataContext is mainViewModel vm)
            {
                if (vm.PageVM.SelectedPage != null)
                {
                    // スケール計算（単位ポイント→ピクセル）
                    double pageMaxPt = Math.Max(vm.PageVM.SelectedPage.WidthPt, vm.PageVM.SelectedPage.HeightPt);
                    scale = Math.Max(canvasGrid.Width, canvasGrid.Height) / pageMaxPt;
                }
            }
            return scale;
        }
        /// <summary>
        /// The menu is built by calling the ContextMenuOpening handler directly with null event
        /// args when it is missing or the stamps haven't loaded, and is then opened under the
        /// button.
        /// </summary>
        private void btnStamp_Click(object sender, RoutedEventArgs e)
        {

            viewModel.CurrentMode = CanvasMode.None;
            if (btnStamp.ContextMenu == null || !stampsLoaded)
                btnStamp_ContextMenuOpening(sender,null);
            // メニューをボタンの下に表示
            btnStamp.ContextMenu.PlacementTarget = btnStamp;
            btnStamp.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btnStamp.ContextMenu.IsOpen = true;

        }
        /// <summary>
        /// Returns (0, 0) when no page is selected or its image is not a BitmapSource.
        /// </summary>
        private (int pixelWidth,int pixelHeight) getPDFpixelsize()
        {

            int pdfPixelWidth = 0;
            int pdfPixelHeight = 0;
            if (viewModel.PageVM.SelectedPage != null)
            {
                if (viewModel.PageVM.SelectedPage.PageImage is BitmapSource bmp)
                {
                    pdfPixelWidth = bmp.PixelWidth;
                    pdfPixelHeight = bmp.PixelHeight;
                }
            }
            return (pdfPixelWidth, pdfPixelHeight);
        }
        /// <summary>
        /// Works out the zoom from the page image's longer side and the scale mode, stores it in
        /// viewModel.Zoom, and makes canvasGrid a square that side multiplied by the scale. For
        /// example, a 1240×1754 page in ShortSide mode on an 800×1000 window gives 800/1754 ≈ 0.456
        /// and an 800×800 grid.
        /// </summary>
        private double UpdatePageScale()
        {
            var(pdfWidthPx, pdfHeightPx) = getPDFpixelsize();

            // 最大辺のピクセル数
            int maxPdfPx = Math.Max(pdfWidthPx, pdfHeightPx);

            // Without a page image the method returns 0 and leaves the zoom and grid size as they
            // were.
            if (maxPdfPx <= 0) return 0;
            double scale = 0;
            switch (currentScaleMode)
            {
                case ScaleMode.Fixed:
                    scale = selectScale;
                    break;
                case ScaleMode.ShortSide:
                    // キャンバスの短辺
                    int canvasShort = Math.Min(this.ActualHeigtSize(), this.ActualWidthSize());
                    scale = (double)canvasShort / maxPdfPx;
                    break;
                case ScaleMode.LongSide:
                    // キャンバスの長辺
                    int canvasLong = Math.Max(this.ActualHeigtSize(), this.ActualWidthSize());
                    scale = (double)canvasLong / maxPdfPx;
                    break;
                default:
                    return 0;
            }
            if (scale < 0) scale = 0;
            viewModel.Zoom = scale;
            canvasGrid.Width = maxPdfPx * scale;
            canvasGrid.Height = maxPdfPx * scale;

            //  スタンプの座標・サイズも再配置（最新Scale基準で描画しなおし）
            Dispatcher.BeginInvoke(() =>
            {
                RedrawStampsForCurrentPage();
            }, DispatcherPriority.ApplicationIdle);
            return scale;
        }

        /// <summary>
        /// Draws one search hit as a semi-transparent yellow box, with the SearchHit kept in Tag.
        /// </summary>
        private void DrawHighlight(
Canvas canvas,  UglyToad.PdfPig.Core.PdfRectangle rect, 
            double scale, double pageHeight, SearchHit hit)
        {
            // 左下起点PDF座標 -> 左上起点WPF座標へ変換
            double x = rect.Left * scale;
            // PDF y counts up from the bottom, so the box's top edge is pageHeight minus (Bottom +
            // Height). For example, page 792, Bottom 700, Height 12 and scale 1.5 give (792 − 712)
            // × 1.5 = 120.
            double y = (pageHeight - (rect.Bottom + rect.Height)) * scale;
            double w = rect.Width * scale;
            double h = rect.Height * scale;
            // キャンバス中央寄せオフセット
            double offsetX = (canvasGrid.Width - imagePage.ActualWidth) / 2;
            double offsetY = (canvasGrid.Height - imagePage.ActualHeight) / 2;
            var rectHighlight = new System.Windows.Shapes.Rectangle
            {
                Tag = hit,
                Width = w,
                Height = h,
                Fill = new SolidColorBrush(Color.FromArgb(80, 255, 255, 0)), // 半透明黄色
                Stroke = Brushes.Gold,
                StrokeThickness = 1
            };
            Canvas.SetLeft(rectHighlight, x + offsetX);
            Canvas.SetTop(rectHighlight, y + offsetY);
            canvas.Children.Add(rectHighlight);
        }

    }
}
