/*
 * Manages the main window's page overlay and file intake. It rebuilds the overlay canvas of
 * stamps, text boxes and rectangles for the current page from the view model's placement tables.
 * It opens files chosen in a dialog or dropped on the window, resolving .lnk shortcuts first, and
 * appends the pages the view model returns. A FileSystemWatcher on the opened folder triggers a
 * debounced tree refresh. Touch gestures either zoom the canvas and redraw the overlay, or pan the
 * scroll viewer with deltas turned to match the page rotation. Startup builds the printer buttons,
 * restores window bounds, and then either minimises to a drop-target window or opens a startup
 * file.
 */
using ClosedXML.Excel;
using IWshRuntimeLibrary;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using static System.Net.Mime.MediaTypeNames;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using File = System.IO.File;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBlock = System.Windows.Controls.TextBlock;

namespace PDFNET
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds every overlay element for the current page from the dataset: clears the canvas
        /// and adorners, redraws search highlights, then walks the stamp, text and rectangle
        /// placement tables. Each row's Left and Top are fractions of the displayed page image, and
        /// the image sits centred in canvasGrid. So the canvas position is half the spare grid size
        /// plus the fraction times the image's ActualWidth or ActualHeight. Reading ActualWidth
        /// means the result depends on layout having already run at the current size.
        /// </summary>
        private void RedrawStampsForCurrentPage()
        {
            var vm = DataContext as mainViewModel;
            if (vm != null)
            {
                canvasOverlay.Children.Clear(); // まず全消し
                ClearAllAdorners();
                // The canvas and adorners are already cleared before this check, so with no
                // current page the overlay simply stays empty.
                if (!vm.PageVM.CurrentPage.HasValue) return;
                DrawSearchHighLight(vm.PageVM.CurrentPage.Value);

                // スタンプを再配置
                zindex = 0;

                // Stamp rows whose image file fails to load are gathered here and skipped instead
                // of being drawn.
                var NoFilePlaceMents = new List<DataSet1.DataTableStampPlacementRow>();
                foreach (DataSet1.DataTableStampPlacementRow row in vm.dataSet1.DataTableStampPlacement)
                {
                    if (row.Page == vm.PageVM.CurrentPage.Value)
                    {
                        var img = Imaging.LoadStampImage(row.filename);
                        if (img == null)
                        {
                            NoFilePlaceMents.Add(row);
                            continue;
                        }
                        double w = 0, h = 0;
                        int rot = row.Rotation;

                        // The size comes from the registered stamp with the same filename, whose
                        // width and height are in points. Without a registered stamp, the size is
                        // read from the bitmap file itself.
                        DataSet1.DataTableStampRow? stampRow = vm.dataSet1.DataTableStamp.AsEnumerable()
                            .FirstOrDefault(r => r.Field<string>("filename") == row.filename);

                        if (stampRow != null)
                        {
                            short widthPt = stampRow.Field<short>("width");
                            short heightPt = stampRow.Field<short>("height");
                            // Example: a stamp registered as 100 pt wide is drawn 100 * pt2px()
                            // canvas pixels wide.
                            w = widthPt * pt2px();
                            h = heightPt * pt2px();
                        }
                        else
                        {
                            using (var bitmap = System.Drawing.Image.FromFile(row.filename))
                            {
                                // Width divides by HorizontalResolution and height by
                                // VerticalResolution, so a bitmap with unequal DPI keeps its
                                // aspect. At 96 DPI a 200 px wide bitmap is 200*72/96 = 150 pt
                                // before pt2px() turns it back into canvas pixels.
                                w = bitmap.Width * 72 / bitmap.HorizontalResolution * pt2px();
                                h = bitmap.Height * 72 / bitmap.VerticalResolution * pt2px();
                            }
                        }

                        // Example: a canvasGrid 1000 px wide with an 800 px page image gives an
                        // offset of 100. A Left of 0.5 then puts the stamp centre at 100 + 400 =
                        // 500, and subtracting w/2 turns that centre into the top-left corner
                        // setStampToCanvasOL receives.
                        var imageoffsetx = (canvasGrid.Width - imagePage.ActualWidth) / 2;
                        var imageoffsety = (canvasGrid.Height - imagePage.ActualHeight) / 2;
                        var relX = imageoffsetx + row.Left * imagePage.ActualWidth - w / 2;
                        var relY = imageoffsety + row.Top * imagePage.ActualHeight - h / 2;
                        int rowZindex = row.zindex;
                        if (zindex < rowZindex) zindex = rowZindex;

                        setStampToCanvasOL(img, w, h, relX, relY, row.ID, rot, rowZindex);
                    }
                }
                foreach (DataSet1.DataTableTextPlacementRow row in vm.dataSet1.DataTableTextPlacement)
                {
                    if (row.Page == vm.PageVM.CurrentPage.Value)
                    {
                        string id = row.ID;
                        string fontFamilyName = row.Font;
                        string text = row.Text;
                        var imageoffsetx = (canvasGrid.Width - imagePage.ActualWidth) / 2;
                        var imageoffsety = (canvasGrid.Height - imagePage.ActualHeight) / 2;
                        // Unlike stamps and rectangles, text Left and Top mark the top-left
                        // corner, so no half-size is subtracted.
                        double left = imageoffsetx + row.Left * imagePage.ActualWidth;
                        double top = imageoffsety + row.Top * imagePage.ActualHeight;
                        // Size is in points and 96/72 turns it into WPF device-independent pixels,
                        // so 12 pt becomes 16 px.
                        double fontSizePx = row.Size * 96 / 72;
                        int colorARGB = row.ColorARGB;
                        // Width and Height up to 1 are fractions of the page image, while values
                        // above 1 are used directly as pixels. Example: 0.25 on an 800 px image
                        // gives 200 px, but 150 stays 150.
                        double w = row.Width * imagePage.ActualWidth;
                        double h = row.Height * imagePage.ActualHeight;
                        if (row.Width > 1) w = row.Width;
                        if (row.Height > 1) h = row.Height;
                        int rot = row.Rotation;

                        // Only the RGB bytes of ColorARGB are used, and alpha is forced to 255
                        // below. Example: 0x00FF8000 gives r = 255, g = 128, b = 0.
                        byte r = (byte)((colorARGB >> 16) & 0xFF);
                        byte g = (byte)((colorARGB >> 8) & 0xFF);
                        byte b = (byte)((colorARGB) & 0xFF);

                        SolidColorBrush textBrush = new SolidColorBrush(Color.FromArgb(255, r, g, b));
                        SolidColorBrush backBrush = new SolidColorBrush(Colors.Transparent);
                        var opacity = 1d;
                        // An ID containing "hidetext" marks a masking box. Its text is made
                        // transparent and it shows as a red background at 20% opacity.
                        if (id.Contains("hidetext"))
                        {
                            textBrush = new SolidColorBrush(Colors.Transparent);
                            backBrush = new SolidColorBrush(Colors.Red);
                            opacity = 0.2;

                        }
                        short style = row.Style;
                        // Style is a bit field where 1 is bold, 2 italic and 4 underline, so 5
                        // means bold and underlined.
                        bool boldBit1 = (style & 0x1) != 0;
                        bool itaricBit2 = (style & 0x2) != 0;
                        bool underlineBit3 = (style & 0x4) != 0;
                        int rowZindex = row.zindex;
                        if (zindex < rowZindex) zindex = rowZindex;

                        // With BlockLineHeight every line is exactly 1.2 times the font size tall,
                        // whatever the font's own metrics are, so wrapped text keeps a predictable
                        // height.
                        var txt = new TextBlock
                        {
                            Text = text,
                            FontFamily = new FontFamily(fontFamilyName),
                            FontSize = fontSizePx,
                            Foreground = textBrush,
                            FontWeight = boldBit1 ? FontWeights.Bold : FontWeights.Normal,
                            FontStyle = itaricBit2 ? FontStyles.Italic : FontStyles.Normal,
                            TextDecorations = underlineBit3 ? TextDecorations.Underline : null,
                            Background = backBrush,
                            LineHeight = fontSizePx * 1.2,
                            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                            Opacity = opacity
                        };

                        setTextblockToCanvasOL(txt, w, h, left, top, id, rot, rowZindex);

                    }
                }
                foreach (DataSet1.DataTableRectPlacementRow row in vm.dataSet1.DataTableRectPlacement)
                {
                    if (row.Page == vm.PageVM.CurrentPage.Value)
                    {

                        string id = row.ID;

                        var imageoffsetx = (canvasGrid.Width - imagePage.ActualWidth) / 2;
                        var imageoffsety = (canvasGrid.Height - imagePage.ActualHeight) / 2;
                        double left = imageoffsetx + row.Left * imagePage.ActualWidth;
                        double top = imageoffsety + row.Top * imagePage.ActualHeight;
                        // For rectangles the Size column holds the opacity and the Style column
                        // holds the stroke thickness.
                        double opacity = row.Size;
                        int colorARGB = row.ColorARGB;
                        double w = row.Width * imagePage.ActualWidth;
                        double h = row.Height * imagePage.ActualHeight;
                        int rot = row.Rotation;
                        int rowZindex = row.zindex;
                        if (zindex < rowZindex) zindex = rowZindex;
                        byte r = (byte)((colorARGB >> 16) & 0xFF);
                        byte g = (byte)((colorARGB >> 8) & 0xFF);
                        byte b = (byte)((colorARGB) & 0xFF);
                        // Rectangle placements store the centre, so half the size is subtracted to
                        // get the top-left corner.
                        left -= w / 2.0;
                        top -= h / 2.0;
                        SolidColorBrush brash = new SolidColorBrush(Color.FromArgb(255, r, g, b));
                        int strokethickness = row.Style;

                        Rectangle rect = new Rectangle
                        {
                            Height = h,
                            Width = w,
                            Stroke = brash,
                            StrokeThickness = strokethickness,
                            Fill = brash,
                            Opacity = opacity,
                            Focusable = true
                        };
                        // At zero opacity the whole shape would vanish. Instead the fill is made
                        // transparent and the element fully opaque, so only the stroke outline
                        // remains visible.
                        if (opacity == 0.0)
                        {
                            rect.Fill = Brushes.Transparent;
                            rect.Opacity = 1;
                        }
                        setRectangleToCanvasOL(rect, left, top, id, rot, rowZindex);


                    }

                }
            }
        }
        /// <summary>
        /// Reloads the stamps from XML before the registration dialog edits the stamp table. A true
        /// result clears stampsLoaded, so code that checks the flag treats the stamp list as
        /// needing a reload.
        /// </summary>
        private void btnStampSetting_Click(object sender, RoutedEventArgs e)
        {
            
            var vm = DataContext as mainViewModel;


            if (vm != null)
            {
                vm.LoadStampsFromXML();
                var dialog = new RegistStampWindow(vm.dataSet1.DataTableStamp);
                bool? result = dialog.ShowDialog();
                if(result == true) {
                    
                    stampsLoaded = false;
                }
            }
        }
      


        private void button_makeBrankPage_Click(object sender, RoutedEventArgs e)
        {
            
            var vm = DataContext as mainViewModel;
            if (vm != null)
            {
                // 595 × 842 is the A4 page size in PostScript points.
                vm.MakeBrankPage("A4",595,842);
            }
        }

        /// <summary>
        /// Several files may be selected, and they take the same path as files dropped on the
        /// window.
        /// </summary>
        private async void buttonOpenDoc_Click(object sender, RoutedEventArgs e)
        {
                        
            if (DataContext is mainViewModel vm)
            {
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "ファイルを選択してください",
                    Filter = "選択可能ファイル (*.pdfnet;*.pdf;*.bmp;*.png;*.jpg;*.jpeg;*.tif;*.tiff)|*.pdfnet;*.pdf;*.bmp;*.png;*.jpg;*.jpeg;*.tif;*.tiff|すべてのファイル (*.*)|*.*",
                    Multiselect=true
                };

                if (dlg.ShowDialog() == true)
                {
                    string[] files = dlg.FileNames; // 複数選択時は配列
                    var progressWindow = showProgresswindow("読み込み中", "読み込み中です。しばらくお待ちください...", this);
                    // The load is awaited, so the progress window stays until loading ends, and a
                    // load error is shown instead of being lost.
                    try
                    {
                        await HandleDroppedFiles(files);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("読み込み中にエラーが発生しました:\n" + ex.Message);
                    }
                    finally
                    {
                        hideProgresswindow(progressWindow);
                    }
                }
            }
        }



        /// <summary>
        /// Every drag is accepted as a copy without inspecting its data; the Drop handler checks
        /// for file data.
        /// </summary>
        private void MainWindow_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
        /// <summary>
        /// Reads the target of a .lnk file through the Windows Script Host COM object. Any failure
        /// returns null, so the caller keeps the shortcut path itself.
        /// </summary>
        string ResolveShortcut(string shortcutPath)
        {
            try
            {
                var shell = new WshShell();
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);
                return shortcut.TargetPath; // .lnk が指すファイルパス
            }
            catch
            {
                return null;
            }
        }
        // ドロップされたファイル／フォルダのフォルダをツリーに表示する（選択はしない）
        private async Task RefreshFolderTree(string path)
        {
            await usercontrol_treeview.RefreshAndReselect(path, "");
        }

        // お気に入りフォルダを選んだらツリーに表示して監視する。先頭の "Favorite Folders" は見出しでフォルダではない
        private async Task HandleDirectorySelectionAsync(string dir)
        {
            // Paths that are not existing directories are ignored, so nothing is refreshed or
            // watched for them.
            if (!Directory.Exists(dir)) return;
            await usercontrol_treeview.RefreshAndReselect(dir, "");
            StartWatch(dir);
        }

        /// <summary>
        /// Replaces any earlier watcher, so only one folder tree is watched at a time. The old one
        /// stops raising events before it is disposed. The new watcher covers subfolders and
        /// reports only created, deleted and renamed files and folders; edits to a file's contents
        /// are not subscribed.
        /// </summary>
        public void StartWatch(string folderPath)
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
            }

            if (!Directory.Exists(folderPath))
                return;

            _watcher = new FileSystemWatcher(folderPath)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName
                             | NotifyFilters.DirectoryName
            };

            _watcher.Created += OnFolderChanged;
            _watcher.Deleted += OnFolderChanged;
            _watcher.Renamed += OnFolderChanged;

            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Debounces bursts of watcher events. Each event cancels the pending delay and starts a
        /// new 500 ms one, so copying many files gives a single tree refresh 500 ms after the last
        /// event. The lock guards the shared token source because FileSystemWatcher raises events
        /// on thread-pool threads. The refresh runs on the UI thread at Background priority and
        /// rebuilds from the root, then reselects the node that was selected.
        /// </summary>
        private void OnFolderChanged(object sender, FileSystemEventArgs e)

        {

            lock (_debounceLock)
            {
                _debounceCts?.Cancel();
                _debounceCts = new CancellationTokenSource();
                var token = _debounceCts.Token;

                _ = Task.Delay(500, token).ContinueWith(t =>
                {
                    // A cancelled delay still runs its continuation, with the task in the
                    // cancelled state; this check drops every superseded one.
                    if (!t.IsCanceled)
                    {
                        // UIスレッドでツリー更新
                        Application.Current.Dispatcher.BeginInvoke(async () =>
                        {
                            string strSelectedFilePath = viewModel.TreeVM.SelectedNode.FullPath;
                            string strRootPath = viewModel.TreeVM.RootItem.FullPath;

                            await usercontrol_treeview.RefreshAndReselect(strRootPath, strSelectedFilePath);
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                });
            }

        }
        /// <summary>
        /// Resolves shortcuts, keeping any that cannot be resolved as they are. Project (.pdfnet)
        /// files are refused unless this is the first drop. On the first drop, the first path
        /// refreshes the tree and starts watching. A PDF is then selected in the tree, a project is
        /// opened, or an image is turned into pages. Such a first file counts as consumed, and
        /// every remaining path goes to OnFilesDropped in one batch.
        /// </summary>
        public async Task HandleDroppedFiles(string[] files)
        {
            List<string> resolved = new List<string>();
            foreach (string file in files)
            {
                if (Path.GetExtension(file).ToLower() == ".lnk")
                {
                    var target = ResolveShortcut(file);
                    if (!string.IsNullOrEmpty(target))
                    {
                        resolved.Add(target);
                        continue;
                    }
                }
                resolved.Add(file);
            }

            // An empty selection or drop does nothing.
            if(resolved.Count == 0) return;
            int fileloadindex = 0;
            bool hasProjectFile = false;
            foreach (string file in resolved)
            {
                // This is a substring test on the lower-cased path, so any path containing
                // ".pdfnet" anywhere counts as a project file.
                if (file.ToLower().Contains(@".pdfnet")) hasProjectFile = true; 
            }
            if(hasProjectFile && !viewModel.IsFirstDrop)
            {
                MessageBox.Show("PDF編集ファイルは追加できません。新しく開いてください。");
                return;
            }

                if (viewModel.IsFirstDrop)
            {
                ClearAllAdorners();
                canvasOverlay.Children.Clear();
                await RefreshFolderTree(resolved[0]);

                string openf = resolved[0];
                // A dropped folder is only watched. For a file, its parent folder is watched.
                if (!System.IO.Directory.Exists(openf))
                {
                    StartWatch(Path.GetDirectoryName(resolved[0]));

                    // These extension checks ignore case, like the image check below, so ".PDF"
                    // is selected in the tree and ".PDFNET" opened as a project.
                    if (openf.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        // The PDF is selected only when it is found under one of the tree's root
                        // items.
                        foreach (var file in viewModel.TreeVM.FolderTreeItems)
                        {
                            if (viewModel.ExistsInTree(file, openf))
                            {
                                await usercontrol_treeview.SelectPath(openf);
                                break;
                            }
                        }

                    }

                    if (openf.EndsWith(".pdfnet", StringComparison.OrdinalIgnoreCase))
                    {
                        OpenPdfNet(openf);
                    }




                    if (openf.ToLower().EndsWith(".bmp") || openf.ToLower().EndsWith(".jpeg") || openf.ToLower().EndsWith(".jpg") || openf.ToLower().EndsWith(".png") ||
                openf.ToLower().EndsWith(".tif") || openf.ToLower().EndsWith(".tiff") || openf.ToLower().EndsWith(".emf") || openf.ToLower().EndsWith(".wmf"))
                    {

                        if (viewModel.IsFirstDrop)
                        {
                            // Builds the output name from the image name with every dot removed.
                            // Example: scan.png in a folder becomes _scanpng.pdf in that folder,
                            // made unique by GetUniqueFilePath. IsFirstDrop is then cleared, so
                            // the inner check above only passes once.
                            viewModel.SetFirstFileName(viewModel.GetUniqueFilePath(Path.Combine(Path.GetDirectoryName(openf), "_" + Path.GetFileName(openf).Replace(".", "") + ".pdf")));
                            viewModel.deleteTempPDFFile();
                            viewModel.IsFirstDrop = false;
                        }
                        var newPages = await viewModel.OnFilesDropped(new string[] { openf });
                        foreach (var pageInfo in newPages)
                        {
                            // Only pages numbered beyond the highest already added are appended.
                            // Example: with the max at 3 and pages 1 to 5 returned, only 4 and 5
                            // are added and the max becomes 5.
                            if (pageInfo.PageNumber > viewModel.tempPDFMAXPageNumber)
                            {
                                viewModel.PageVM.PdfPages.Add(pageInfo);
                                viewModel.tempPDFMAXPageNumber = pageInfo.PageNumber;
                            }
                        }
                        viewModel.PageVM.UpdatePageNumbers();
                    }
                    mainGrid.IsEnabled = true;
                    // Counting the first file as loaded keeps it out of the batch below. When the
                    // first path is a folder this step is skipped, so the folder stays in the
                    // batch.
                    fileloadindex++;

                }
                else
                {
                    StartWatch(openf);
                }

            }
            var remainingFiles = new List<string>();
            for (int k = fileloadindex; k < resolved.Count; k++)
            {
                remainingFiles.Add(resolved[k]);
            }
            if (remainingFiles.Count > 0)
            {
                // The same page-number guard as for a first image file applies here, so repeated
                // pages are not added twice.
                var newPages = await viewModel.OnFilesDropped(remainingFiles.ToArray());
                foreach (var pageInfo in newPages)
                {
                    if (pageInfo.PageNumber > viewModel.tempPDFMAXPageNumber)
                    {
                        viewModel.PageVM.PdfPages.Add(pageInfo);
                        viewModel.tempPDFMAXPageNumber = pageInfo.PageNumber;
                    }
                }
                viewModel.PageVM.UpdatePageNumbers();
            }

        }



        // ドロップ時
        private async void MainWindow_Drop(object sender, DragEventArgs e)
        {
            // Only file-drop data is handled; other formats are ignored even though the drag was
            // accepted as a copy.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var progressWindow = showProgresswindow("読み込み中", "読み込み中です。しばらくお待ちください...", this);
                // 読み込みが終わるまで待ってから閉じ、失敗は表示する
                try
                {
                    await HandleDroppedFiles(files);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("読み込み中にエラーが発生しました:\n" + ex.Message);
                }
                finally
                {
                    hideProgresswindow(progressWindow);
                }
            }
        }

        /// <summary>
        /// While an overlay child is being dragged, the gesture is left unhandled and the shared
        /// gesture fields are reset. Otherwise strMani and manipulationOccurred record whether this
        /// delta was a zoom, a pan or nothing.
        /// </summary>
        private void canvasOverlay_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (isChildDragging)
            {
                manipulationOccurred = false;
                strMani = "";
                e.Handled = false;
                return;
            }

            manipulationOccurred = true;
            strMani = "";
            // ピンチインカット

            var scale = e.DeltaManipulation.Scale.X;
            // A per-event scale within 2% of 1 is treated as noise and falls through to panning.
            // Example: 1.01 pans, while 1.05 multiplies Zoom by 1.05 and resizes canvasGrid to the
            // PDF pixel size times the new zoom.
            if (Math.Abs(scale - 1.0) > 0.02)
            {
                strMani = "zoom";
                viewModel.Zoom *= scale;
                selectScale = viewModel.Zoom;
                var (pdfPixelWidth, pdfPixelHeight) = getPDFpixelsize();
                canvasGrid.Width = pdfPixelWidth * viewModel.Zoom;
                canvasGrid.Height = pdfPixelHeight * viewModel.Zoom;

                // キャンバス上の要素も再配置する場合：
                Dispatcher.BeginInvoke(() =>
                {
                    RedrawStampsForCurrentPage(); // 座標を再計算して配置し直す
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                e.Handled = true;
                return;
            }

            // パン操作
            strMani = "pan";
            // Each delta event scrolls by its own step. The cumulative total only tells whether
            // the finger has moved at all.
            var delta = e.DeltaManipulation.Translation;
            var totalTranslation = e.CumulativeManipulation.Translation;


            // Zero cumulative movement means no real gesture, so the event is left unhandled for
            // other controls.
            if (totalTranslation.Length > 0)
            {
                ApplyPan(delta);
                e.Handled = true;
                return;
            }

            // 何もなし
            manipulationOccurred = false;
            strMani = "";
            e.Handled = false;


        }
        /// <summary>
        /// Turns a finger delta into scroll offsets. The delta is rotated to match the page
        /// rotation, scaled by a DPI-dependent speed factor, subtracted so the content follows the
        /// finger, and clamped between 0 and the scrollable extent.
        /// </summary>
        private void ApplyPan(Vector vector)
        {

            var dpi = VisualTreeHelper.GetDpi(scrollViewer);
            double dpiScale = dpi.DpiScaleX; // = 1.0, 1.25, 1.5, 2.0 など

            // Example: at 150% display scaling the factor is 0.9 / 1.5 = 0.6, so a 10 px move
            // scrolls 6.
            double manipMove = 0.9 / dpiScale; // この数値で移動スピード調整




            // Only 0, 90, 180 and 270 match a case. Other values, including the negative ones that
            // % gives for a negative rotation, leave both deltas at zero, so nothing scrolls.
            int degrees = viewModel.PageVM.SelectedPage.Rotation % 360;
            double deltaXFinal = 0;
            double deltaYFinal = 0;

            switch (degrees)
            {
                case 0:
                    deltaXFinal = vector.X;
                    deltaYFinal = vector.Y;
                    break;
                case 90:
                    // Example: at 90° a rightward move (10, 0) becomes (0, 10), so the vertical
                    // offset drops by 10 × manipMove.
                    deltaXFinal = -vector.Y;
                    deltaYFinal = vector.X;
                    break;
                case 180:
                    deltaXFinal = -vector.X;
                    deltaYFinal = -vector.Y;
                    break;
                case 270:
                    deltaXFinal = vector.Y;
                    deltaYFinal = -vector.X;
                    break;
            }
            deltaXFinal *= manipMove;
            deltaYFinal *= manipMove;
            var scrollX = scrollViewer.HorizontalOffset;
            var scrollY = scrollViewer.VerticalOffset;

            var newX = scrollX - deltaXFinal;
            var newY = scrollY - deltaYFinal;

            newX = Math.Max(0, Math.Min(scrollViewer.ScrollableWidth, newX));
            newY = Math.Max(0, Math.Min(scrollViewer.ScrollableHeight, newY));


            scrollViewer.ScrollToHorizontalOffset(newX);
            scrollViewer.ScrollToVerticalOffset(newY);
        }

        /// <summary>
        /// Keeps the window hidden behind a progress window while it starts. It warns and opens the
        /// folder if the worker executable is missing. Paper sizes and encryption settings load on
        /// a background thread, with the menu refresh marshalled back through Dispatcher.Invoke
        /// because it touches UI controls. Printers, combo defaults, saved bounds and licence
        /// checks follow. With no startup file the window minimises to the drop target; otherwise
        /// that file is opened.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var progressWindow = showProgresswindow("PDFNET", "起動中...",null);
            this.Visibility = Visibility.Hidden;


            if (File.Exists(Config.workerPath) == false)
            {
                var path = Path.GetDirectoryName(Config.workerPath);
                if(Directory.Exists(path) == false)
                { 
                Directory.CreateDirectory(path);
                }
                Process.Start("explorer.exe", path);
                MessageBox.Show("このフォルダ " + path + " にPDFNETWorker.exeを収納してください。");

            }
            
            canvasOverlay.ManipulationDelta += canvasOverlay_ManipulationDelta;
            // 時間のかかる初期化処理
            await Task.Run(() =>
            {
                LoadPaperSizes();
                viewModel.LoadEncryptSetting();
                Dispatcher.Invoke(() =>
                {
                    refreshEncryptMenu();
                });

            });


            saveClipBoard2temp();

            LoadPrinters();

            combobox_colorlist.SelectedIndex = 1;
            combobox_opacity.SelectedIndex = combobox_opacity.Items.Count - 1;

            combobox_strokethickness.SelectedIndex = 0;


            // A saved width of 0 means no bounds were stored, so the XAML defaults are kept.
            if (Properties.Settings.Default.WindowWidth > 0)
            {
                this.Left = Properties.Settings.Default.WindowLeft;
                this.Top = Properties.Settings.Default.WindowTop;
                this.Width = Properties.Settings.Default.WindowWidth;
                this.Height = Properties.Settings.Default.WindowHeight;
            }
            viewModel.CheckLicense();
            RefreshLicenseText();
            StartLicenseTimer();
            if (startupFile == "")
            {
                this.WindowState = WindowState.Minimized;
                // The handler is called directly so the drop-target window appears now. It skips
                // creation when a loaded drop target already exists, so the StateChanged event
                // firing as well does not create a second one.
                Window_StateChanged(this, EventArgs.Empty);


                viewModel.LoadFavoriteState(true);

            }
            else
            {
                this.WindowState = WindowState.Normal;
                viewModel.LoadFavoriteState(false);
                HandleDroppedFiles(new string[] { startupFile });
            }
            hideProgresswindow(progressWindow);
            this.Visibility = Visibility.Visible;
            

        }

        /// <summary>
        /// Maps settingsList entries in order onto radiobutton1, radiobutton2 and so on. An entry
        /// that is null, or has no user password and no permissions, hides its button. The index
        /// advances even when no control of that name exists, so positions stay aligned, and a
        /// blank Name keeps the button's existing caption.
        /// </summary>
        private async void refreshEncryptMenu()
        {

            int index = 1;
            foreach (var ec in viewModel.settingsList)
            {
                string name = $"radiobutton{index}";
                if (FindName(name) is RadioButton radioButton)
                {
                    if (ec == null || (ec.UserPassword == null && ec.Permissions == 0))
                    {
                        radioButton.Visibility = Visibility.Collapsed; // または Hidden
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(ec.Name)) radioButton.Content = ec.Name;
                        radioButton.Visibility = Visibility.Visible;
                    }
                }
                index++;
            }
        }
        /// <summary>
        /// Rebuilds the printer panel with a preview button first, then one button per local or
        /// connected print queue. Names are copied into a list before the queue collection is
        /// disposed. Each button saves the pages to temp_print.pdf in the temp folder, replacing
        /// any earlier one, and prints one copy. Because foreach gives each iteration its own
        /// variable, each lambda keeps its own printer name.
        /// </summary>
        void LoadPrinters()
        {
            
            stackpanel_printers.Children.Clear();

            // ローカルプリントサーバーを使用する場合
            using PrintServer printServer = new LocalPrintServer();

            // プリントサーバーからプリンターキューを取得
            using var printerQueues = printServer.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
            var names = printerQueues.Select(q => q.Name).ToList();

            Button buttonpreview = new Button
            {
                Content = "印刷プレビュー",
                Margin = new Thickness(2),
                Padding = new Thickness(4),
                HorizontalContentAlignment = HorizontalAlignment.Left, 
            };

            buttonpreview.Click += MenuItemPrintPreview_Click;
            stackpanel_printers.Children.Add(buttonpreview);

            foreach (var printer in names)
            {
                Button button = new Button
                {
                    Content = printer ?? "",
                    Tag = printer,
                    Margin = new Thickness(2),
                    Padding = new Thickness(4),
                    HorizontalContentAlignment = HorizontalAlignment.Left
                };

                button.Click += (s, e) =>
                {
                    string tempfile = Path.Combine(Path.GetTempPath(), "temp_print.pdf");
                    viewModel.savePagesToPDF(tempfile, "");
                    PDFPrint(tempfile, printer, 1);
                };

                stackpanel_printers.Children.Add(button);
            }




        }


        /// <summary>
        /// On minimise, a drop-target window is shown. The first time it is centred horizontally on
        /// the work area, 20 px above its bottom. Example: a 1920 px wide work area at Left 0 with
        /// a 200 px wide target gives Left 860. Any other state is recorded as the state to
        /// restore, and the target's position is saved before it closes, so it reappears in the
        /// same place.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {

            if (this.WindowState == WindowState.Minimized)
            {
                //ドロップターゲットがなければ表示
                if (_dropTarget is null || !_dropTarget.IsLoaded)
                {
                    _dropTarget = new DropTargetWindow(this);

                    if (_droptargetTop == 0 && _droptargetLeft == 0)
                    {
                        var area = SystemParameters.WorkArea;

                        _droptargetLeft = (area.Width - _dropTarget.Width) / 2 + area.Left;
                        _droptargetTop = area.Bottom - _dropTarget.Height - 20;
                    }
                    _dropTarget.Top = _droptargetTop;
                    _dropTarget.Left = _droptargetLeft;
                    _dropTarget.Show();
                }
            }
            else
            {


                _lastState = this.WindowState;
                if (_dropTarget != null)
                {
                    _droptargetTop = _dropTarget.Top;
                    _droptargetLeft = _dropTarget.Left;
                    _dropTarget.Close();
                    _dropTarget = null;
                }
            }


        }
        /// <summary>
        /// Returns to the last non-minimised state that Window_StateChanged recorded.
        /// </summary>
        public void Window_Restore()
        {
                this.WindowState = _lastState;

        }

        /// <summary>
        /// Each element is added through BeginInvoke at Loaded priority, so the selection is
        /// applied after this method returns. The first selected element becomes SelectedElement
        /// when none was set.
        /// </summary>
        private async Task SelectAllElements()
        {
            ClearAllAdorners();

            foreach (var child in canvasOverlay.Children)
            {
                if (child is FrameworkElement fe)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        AddToSelection(fe);
                        if (SelectedElement == null && selectedElements.Count > 0)
                        {
                            SelectedElement = selectedElements[0];
                        }
                    }, System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }
        }



        /// <summary>
        /// Ctrl+A is checked before the text-box test, so it selects all canvas elements even while
        /// a text box has focus. Delete and Enter are ignored in text boxes. With nothing selected,
        /// Delete removes the current page instead of any overlay element.
        /// </summary>
        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.A)
            {
                SelectAllElements();
                e.Handled = true;
                return;
            }
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox)
            {
                return;
            }
            if (e.Key == Key.Delete)
            {
                if (SelectedElement == null && selectedElements.Count == 0)
                {
                    ExecuteDeletePage();
                    e.Handled = true;
                    return;
                }
                else if (SelectedElement is Image || SelectedElement is TextBlock || SelectedElement is Rectangle)
                {

                    // The index is taken before removal so focus can move to the element that now
                    // occupies it. Example: deleting the last of 5 children, at index 4, leaves 4,
                    // so focus goes to index 3.
                    int oldIndex = canvasOverlay.Children.IndexOf(SelectedElement);
                    //バルク削除
                    foreach (var item in selectedElements.ToList())
                    {
                        removeObject(item);
                    }
                    if (canvasOverlay.Children.Count > 0)
                    {
                        int targetIndex = oldIndex;
                        if (targetIndex >= canvasOverlay.Children.Count)
                            targetIndex = canvasOverlay.Children.Count - 1;

                        var newElement = canvasOverlay.Children[targetIndex];
                        if (newElement != null && newElement.Focusable)
                        {
                            Keyboard.Focus(newElement);  // フォーカスセット
                        }
                    }
                }
            }

            if (e.Key == Key.Enter)
            {
                if (SelectedElement is TextBlock) // HandleDoubleClick は TextBlock 専用
                {
                    HandleDoubleClick(SelectedElement);
                    e.Handled = true;
                }
            }
        }
    }
}
