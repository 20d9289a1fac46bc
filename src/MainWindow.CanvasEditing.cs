/*
 * Handles the canvas editing side of the main window. It builds the stamp button's context menu
 * from the stamp table and turns a clipboard metafile into a transparent PNG stamp. It rotates,
 * deletes and reorders pages, keeping stamp placements in step. It also routes mouse input on the
 * overlay canvas by CurrentMode: placing stamps, laying out text copies, drawing rectangles and
 * polylines, or panning. canvas_MouseDown starts most actions and canvas_MouseMove continues them,
 * using shared fields such as floatingStamp, floatingStampText, tempRect, RectStartPoint,
 * dragStart, points, lines and zindex. Edits that change the data set set bEdited so the document
 * counts as changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Color = System.Drawing.Color;
using Path = System.IO.Path;

namespace PDFNET
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Finds the first DataTableRectPlacement row whose ID matches and writes X into Left and Y
        /// into Top; with duplicate IDs only the first row changes.
        /// </summary>
        private void UpdateDataTableRectPlacement(string ID, double X, double Y)
        {
            var row = viewModel.dataSet1.DataTableRectPlacement.AsEnumerable()
                .FirstOrDefault(r => r.Field<string>("ID") == ID);
            // FirstOrDefault gives null when no row has this ID, so nothing is written then.
            if (row != null)
            {
                row["Left"] = X;
                row["Top"] = Y;
            }
            // Set whether or not a row was found, so a lookup miss still marks the document
            // edited.
            viewModel.bEdited = true;
        }
        /// <summary>
        /// Keeps at most one menu item per path in the stamp menu: an item whose Tag equals the
        /// path gets its header rebuilt, otherwise a new item is appended; an empty label falls
        /// back to the file name.
        /// </summary>
        private void AddOrUpdateStampMenuItem(string path, string labeltext = null)
        {
            if (string.IsNullOrEmpty(labeltext)) labeltext = Path.GetFileName(path);
            // Only MenuItem entries are searched, so separators are skipped; the match is on the
            // Tag string that makeStampMenuItem stores.
            var menuItem = this.btnStamp.ContextMenu.Items
                .OfType<MenuItem>()
                .FirstOrDefault(x => x.Tag as string == path);

            if (menuItem != null)
            {
                UpdateStampMenuItem(menuItem, path, labeltext);
            }
            else
            {
                var newItem = makeStampMenuItem(path, labeltext);
                this.btnStamp.ContextMenu.Items.Add(newItem);
            }
        }

        /// <summary>
        /// Builds a menu item whose header is a 32x32 thumbnail beside a label, with the path kept
        /// in Tag so AddOrUpdateStampMenuItem can find the item again.
        /// </summary>
        private MenuItem makeStampMenuItem(string path, string labeltext=null)
        {
            // サムネイル画像とラベルを組み合わせたUIを作成
            var thumb = new System.Windows.Controls.Image
            {
                Source = null,
                Width = 32,
                Height = 32,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // A missing file keeps the image with no Source, which still reserves the 32-wide slot
            // so the label lines up with the other items.
            if (System.IO.File.Exists(path))
            {
                thumb = new System.Windows.Controls.Image
                {
                    Source = Imaging.LoadStampImage(path),
                    Width = 32,
                    Height = 32,
                    Margin = new Thickness(0, 0, 8, 0)
                };
            }

            if (string.IsNullOrEmpty(labeltext)) labeltext = Path.GetFileName(path);
            var label = new TextBlock
            {
                Text = labeltext,
                VerticalAlignment = VerticalAlignment.Center
            };

            var stack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };
            stack.Children.Add(thumb);
            stack.Children.Add(label);

            // Menu Item
            var newItem = new MenuItem
            {
                Header = stack,
                Tag = path // パスを保持
            };
            // Paths under the system temp folder, such as those saveClipBoard writes, go to
            // SelectClipBoardStamp; every other path goes to SelectStamp, and each lambda captures
            // its own path.
            if (path.StartsWith(Path.GetTempPath()))
            {
                newItem.Click += (s, arg) => SelectClipBoardStamp(path);
            }
            else
            {
                newItem.Click += (s, arg) => SelectStamp(path);
            }
                return newItem;
        }
        /// <summary>
        /// Replaces the header with a new thumbnail and label panel; unlike makeStampMenuItem it
        /// does not check that the file exists, and it leaves Tag and Click handlers untouched.
        /// </summary>
        private void UpdateStampMenuItem(MenuItem item, string path, string labeltext)
        {
            // サムネイル
            var thumb = new System.Windows.Controls.Image
            {
                Source = Imaging.LoadStampImage(path),
                Width = 32,
                Height = 32,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // テキスト
            var label = new TextBlock
            {
                Text = labeltext,
                VerticalAlignment = VerticalAlignment.Center
            };
            // 横並びパネル
            var stack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };
            stack.Children.Add(thumb);
            stack.Children.Add(label);
            item.Header = null;
            item.Header = stack;
        }

        /// <summary>
        /// Draws the metafile onto a white 32-bit ARGB bitmap of the metafile's size, makes pure
        /// white pixels transparent and saves a PNG with a random name in the temp folder,
        /// returning that path. On an exception the message goes to the console and the same path
        /// is still returned, possibly with no file written.
        /// </summary>
        private static string saveClipBoard(Metafile metafile)
        {
            var filename = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            try
            {
                using (var b = new System.Drawing.Bitmap(metafile.Width, metafile.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    // Copies the metafile's DPI so the saved PNG carries the same resolution.
                    b.SetResolution(metafile.HorizontalResolution, metafile.VerticalResolution);
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b))
                    {
                        // The white background is what the pixel pass below turns transparent, so
                        // areas the metafile does not draw end up clear.
                        g.Clear(System.Drawing.Color.White);
                        System.Drawing.Rectangle destRect = new System.Drawing.Rectangle(0, 0, b.Width, b.Height);
                        // Replays each record through PlayRecord. The callback copies the
                        // unmanaged record data into a byte array because PlayRecord takes a
                        // managed array, and passes null for records without data. Returning true
                        // keeps the enumeration going.
                        g.EnumerateMetafile(metafile, destRect,
                            (recordType, flags, dataSize, data, callbackData) =>
                            {
                                byte[] dataArray = null;
                                if (data != IntPtr.Zero && dataSize > 0)
                                {
                                    dataArray = new byte[dataSize];
                                    System.Runtime.InteropServices.Marshal.Copy(data, dataArray, 0, dataSize);
                                }
                                metafile.PlayRecord(recordType, flags, dataSize, dataArray);
                                return true;
                            });
                    }

                    System.Drawing.Rectangle r = new System.Drawing.Rectangle(0, 0, b.Width, b.Height);
                    // Locking in Format32bppArgb gives 4 bytes per pixel in B, G, R, A order,
                    // which the loop's offsets rely on.
                    BitmapData bmpData = b.LockBits(r, ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    int stride = bmpData.Stride;
                    int bytes = stride * b.Height;

                    byte[] pixels = new byte[bytes];

                    System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, pixels, 0, pixels.Length);

                    // Only exact white becomes transparent. For example, a pixel with R,G,B
                    // 255,255,255 gets alpha 0, while 254,255,255 or black gets alpha 255. Every
                    // non-white pixel is forced fully opaque whatever its earlier alpha.
                    for (int i = 0; i < pixels.Length; i += 4)
                    {
                        byte B = pixels[i];
                        byte G = pixels[i + 1];
                        byte R = pixels[i + 2];

                        if (R == 255 && G == 255 && B == 255)
                        {
                            pixels[i + 3] = 0; // 完全に透明に
                        }
                        else
                        {
                            pixels[i + 3] = 255; // 黒線などはそのままに
                        }
                    }

                    // The edited buffer must be copied back before UnlockBits, or the saved image
                    // keeps the original alpha values.
                    System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bmpData.Scan0, pixels.Length);
                    b.UnlockBits(bmpData);

                    b.Save(filename, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("エラー: " + ex.Message);
            }
            return filename;
        }

        /// <summary>
        /// Rebuilds the context menu on every opening. Stamps load from XML only the first time
        /// (stampsLoaded). The menu then gets the clipboard item, a separator, the temporary stamp
        /// entry and one entry per stamp row whose file exists. Rows whose file is missing are
        /// removed from DataTableStamp.
        /// </summary>
        private void btnStamp_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // A new menu each time keeps items from piling up across openings; within one build,
            // the same path appearing twice in the table still gives a single item.
            this.btnStamp.ContextMenu = new System.Windows.Controls.ContextMenu();
            mainViewModel mv = this.DataContext as mainViewModel;

            if (mv != null)
            {
                if(!stampsLoaded)
                {
                    mv.LoadStampsFromXML(); // XMLからスタンプを読み込む
                    stampsLoaded = true; // 一度読み込んだらフラグを立てる
                }

                MenuItem mi = new MenuItem() { Header = "クリップボード画像を\n一時スタンプへ" };
                // Saves the clipboard as the temporary stamp, drops the menu, redraws the current
                // page's stamps and then calls btnStamp_Click directly, as if the button were
                // pressed.
                mi.Click += (s, arg) =>
                {
                    saveClipBoard2temp();
                    this.btnStamp.ContextMenu = null; // Contextmenu 消す
                    // 必要な再描画メソッドを呼び出してスタンプを再描画
                    RedrawStampsForCurrentPage();
                    //最後にボタンを押して開く
                    btnStamp_Click(btnStamp, new RoutedEventArgs());
                };
                this.btnStamp.ContextMenu.Items.Add(mi);
                this.btnStamp.ContextMenu.Items.Add(new Separator()); // 区切り線
                // The temporary stamp entry is added even when its file does not exist;
                // makeStampMenuItem then shows it with an empty thumbnail.
                AddOrUpdateStampMenuItem(tempStampPath, "一時スタンプ");

                // Rows are gathered first and removed after the loop, because removing from Rows
                // while a foreach walks it would break the enumeration.
                var removeList = new List<DataSet1.DataTableStampRow>();

                foreach (DataRow row in mv.dataSet1.DataTableStamp.Rows)
                {
                    string path = row["filename"].ToString();

                    // 存在しなければ削除候補
                    if (!File.Exists(path))
                    {
                        removeList.Add((DataSet1.DataTableStampRow)row);
                        continue;
                    } else
                    {
                        AddOrUpdateStampMenuItem(path);
                    }
                }
                // 後でまとめて削除
                foreach (var row in removeList)
                {
                    mv.dataSet1.DataTableStamp.Rows.Remove(row);
                }
            }
        }
        
        /// <summary>
        /// Rotates only when a page is selected, and marks the document edited only in that case.
        /// </summary>
        private void RotateSelectedPage_Click(object sender, RoutedEventArgs e)
        {
            mainViewModel mv = this.DataContext as mainViewModel;
            if (mv?.PageVM.SelectedPage != null)
            {
                mv.PageVM.RotateSelectedPage90();
                mv.bEdited = true;
            }
        }

        private void DeletePage_Click(object sender, RoutedEventArgs e)
        {
            ExecuteDeletePage(); // キーバインドと共通メソッドに処理委譲
        }


        /// <summary>
        /// Deletes every selected page after clearing the overlay canvas. If no pages remain,
        /// newDocument starts over and the method returns; otherwise selection moves on from the
        /// index captured before deletion.
        /// </summary>
        private void ExecuteDeletePage()
        {
            mainViewModel mv = this.DataContext as mainViewModel;
            if (mv != null)
            {
                // Read before DeletePage, since deleting changes the selection this value comes
                // from.
                int? deleteIndex = mv.PageVM.SelectedPageIndex;

                // 選択されているページデータ
                this.canvasOverlay.Children.Clear(); // Canvas上の要素をすべてクリア
                mv.DeletePage(mv.PageVM.SelectedPages);

                if (mv.PageVM.PdfPages.Count == 0)
                {
                    newDocument();
                    return;
                }
                if (deleteIndex != null)
                {
                    // Skipped when nothing was selected, as there is then no old index to move on
                    // from.
                    pagelistview_usercontrol.SelectNextAfterDelete(deleteIndex.Value);
                }
            }
        }

        //MoveUpクリック
        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            // Moves the selected pages up by one, lowest page number first. For pages 3 and 4,
            // page 3 goes to 2 and then page 4 goes to 3, so the block stays together. If any
            // selected page is already page 1, nothing moves at all.
            mainViewModel mv = DataContext as mainViewModel;
            if (mv != null)
            {

                var selectedPages = mv.PageVM.SelectedPages;
                if (selectedPages != null && selectedPages.Any())
                {
                    // 小さい順に並べて上から移動すると重複しない
                    var ordered = selectedPages.OrderBy(pg => pg.PageNumber).ToList();
                    if (ordered[0].PageNumber <= 1) return;
                    mv.bEdited = true; // 編集フラグを立てる
                    // 一つずつ移動
                    foreach (var sel in ordered)
                    {
                        // Page numbers are read before MovePageUp changes them; stamp placements
                        // are moved from page change_from to destPage before the page itself
                        // moves.
                        var destPage = sel.PageNumber - 1; // 1-indexed
                        var pageNumber = sel.PageNumber;
                        var change_from = sel.PageNumber;
                        mv.DataTableStampPlacementRefresh(change_from, destPage);

                        var index = pageNumber - 1; // 0-indexed
                        mv.PageVM.MovePageUp(index);
                    }
                }
            }
        }

        //MoveDownクリック
        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            // Mirror of MoveUp_Click, highest page first. For example, with 5 pages and pages 4
            // and 5 selected, the top page equals the count, so the method returns without change.
            mainViewModel mv = DataContext as mainViewModel;
            if (mv != null)
            {
                var selectedPages = mv.PageVM.SelectedPages;
                if (selectedPages != null && selectedPages.Any())
                {
                    // 大きい順に並べて下から移動すると重複しない
                    var ordered = selectedPages.OrderByDescending(pg => pg.PageNumber).ToList();
                    if (ordered[0].PageNumber >= mv.PageVM.PdfPages.Count) return;
                    mv.bEdited = true; // 編集フラグを立てる
                    foreach (var sel in ordered)
                    {
                        var destPage = sel.PageNumber + 1;
                        var pageNumber = sel.PageNumber;
                        var change_from = sel.PageNumber;
                        mv.DataTableStampPlacementRefresh(change_from, destPage);

                        var index = pageNumber - 1; // 0-indexed に変換
                        mv.PageVM.MovePageDown(index);
                    }
                }
            }
        }

        //Canvas mouseMove
        private void canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Nothing follows the cursor until a page is selected.
            if(viewModel.PageVM.SelectedPage == null) return; // ページが選択されていない場合は何もしない
            // While a child element is being dragged, the mode handling below is skipped entirely.
            if (isChildDragging) 
            {
                e.Handled = false; // 上位要素をブロックして下の要素のドラッグを優先
            }
            else
            {
                switch (viewModel.CurrentMode)
                {
                    // The floating stamp is centred on the cursor using its set Width and Height;
                    // the text case below uses ActualWidth and ActualHeight, which come from
                    // layout.
                    case CanvasMode.Stamp:
                        if (floatingStamp != null)
                        {
                            Point pos = e.GetPosition(this.canvasOverlay);
                            Canvas.SetLeft(floatingStamp, pos.X - floatingStamp.Width / 2);
                            Canvas.SetTop(floatingStamp, pos.Y - floatingStamp.Height / 2);
                        }
                        break;
                    case CanvasMode.DrawText:
                        if (floatingStampText != null)
                        {
                            Point pos = e.GetPosition(this.canvasOverlay);
                            Canvas.SetLeft(floatingStampText, pos.X - (floatingStampText.ActualWidth) / 2);
                            Canvas.SetTop(floatingStampText, pos.Y - (floatingStampText.ActualHeight) / 2);
                        }
                        break;
                    // Keeps the rectangle normalised so it can be dragged in any direction. For
                    // example, start (100,50) and cursor (40,80) give left 40, top 50, width 60
                    // and height 30.
                    case CanvasMode.DrawRectangle:
                        if (tempRect != null)
                        {
                            var pos = e.GetPosition(this.canvasOverlay);
                            var x = Math.Min(pos.X, RectStartPoint.X);
                            var y = Math.Min(pos.Y, RectStartPoint.Y);
                            var width = Math.Abs(pos.X - RectStartPoint.X);
                            var height = Math.Abs(pos.Y - RectStartPoint.Y);
                            Canvas.SetLeft(tempRect, x);
                            Canvas.SetTop(tempRect, y);
                            tempRect.Width = width;
                            tempRect.Height = height;

                        }
                        break;
                    // Pans only after the default case of canvas_MouseDown has set dragStart and
                    // while the left button is held, passing the offset from the press point to
                    // ApplyPan.
                    default:
                        if (dragStart.HasValue && e.LeftButton == MouseButtonState.Pressed)
                        {
                            Vector v = e.GetPosition(this.canvasOverlay) - dragStart.Value;
                            ApplyPan(v);
                        }
                        break;
                }
            }
        }

        //canvasGrid mouseDown
        private void canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Works from the DataContext view model; with no selected page any mode is cancelled
            // and the click is ignored.
            mainViewModel mv = this.DataContext as mainViewModel;
            if(mv == null) return; // ビューモデルがnullの場合は何もしない
            if (mv.PageVM.SelectedPageIndex == null || mv.PageVM.SelectedPageIndex == -1)
            {
                CurrnetMode_Cancel();
                return; // ページがnullの場合は何もしない
            }
            if (e.ChangedButton == MouseButton.Left)
            {
                Point clickPos = e.GetPosition(this.canvasOverlay);

                Point center = new Point(
                this.canvasGrid.Width / 2,
                this.canvasGrid.Height / 2);
                Point imgCenter = new Point(
                    this.imagePage.ActualWidth / 2,
                    this.imagePage.ActualHeight / 2);
                // Converts the click from overlay coordinates to coordinates relative to the
                // image's top-left corner, assuming the image is centred in canvasGrid. Example:
                // grid 1000 wide and image 600 wide puts the image's left edge at 200, so a click
                // at x=500 gives imageX=300 and fx=0.5.
                Point delta = clickPos - (center - imgCenter);
                var imageX = delta.X;
                var imageY = delta.Y;
                var fx = imageX / this.imagePage.ActualWidth;
                var fy = imageY / this.imagePage.ActualHeight;
                // The stored rotation is the negated rotation of the selected page.
                var RotateDegree = -mv.PageVM.SelectedPage.Rotation;

                switch (viewModel.CurrentMode)
                {
                    
                    // Places one stamp. The canvas element gets overlay pixel coordinates centred
                    // on the click, while the table row stores fx and fy as fractions of the page
                    // image. The same GUID ties the canvas element to its row, and zindex grows by
                    // one per placement.
                    case CanvasMode.Stamp:
                        if(floatingStamp != null)
                        {
                            zindex++;
                            string textID = System.Guid.NewGuid().ToString(); // 文字列を一意な識別子として使用
                            setStampToCanvasOL(floatingStamp.Source,
                                floatingStamp.Width,
                                floatingStamp.Height,
                                clickPos.X - floatingStamp.Width / 2,
                                clickPos.Y - floatingStamp.Height / 2,
                                textID, RotateDegree, zindex);

                            DataRow row = mv.dataSet1.DataTableStampPlacement.NewRow();
                            row["ID"] = textID; // 文字列を一意な識別子として使用
                            row["filename"] = mv.SelectedStampPath;
                            row["Page"] = mv.PageVM.CurrentPage.Value; // 現在のページ番号
                            row["Top"] = fy; // 背景画像上の相対位置
                            row["Left"] = fx;
                            row["Rotation"] = RotateDegree; // 回転角度
                            row["zindex"] = zindex; // Zインデックス
                            mv.dataSet1.DataTableStampPlacement.Rows.Add(row);
                        }
                        break;
                    case CanvasMode.DrawText:

                        if(floatingStampText != null)
                        {
                            // Places IssueCount copies of the text in a roughly square grid with
                            // ceil(sqrt(n)) columns, stepping by the text's displayed size from
                            // the click. For example, 5 copies give 3 columns at cells (0,0),
                            // (1,0), (2,0), (0,1) and (1,1). With a count of 0 nothing is placed
                            // but the mode is still cancelled.
                            var issueCount = mv.WordVM.IssueCount;
                            //正方形
                            var columnCount = (int)Math.Ceiling(Math.Sqrt(issueCount));

                            // The grid step is the text's displayed size, in the same display
                            // units as imageX/imageY that the offsets are added to.
                            double stampWidth = floatingStampText.ActualWidth;
                            double stampHeight = floatingStampText.ActualHeight;

                            for (int i = 1; i <= issueCount; i++)
                            {
                                int col = (i - 1) % columnCount;      // 0,1,2,...
                                int row = (i - 1) / columnCount;      // 0,1,2,...

                                double offsetX = col * stampWidth;
                                double offsetY = row * stampHeight;
                                //ここから個別処理
                                var cellX = imageX + offsetX;
                                var cellY = imageY + offsetY;
                                fx = cellX / this.imagePage.ActualWidth;
                                fy = cellY / this.imagePage.ActualHeight;


                                string textID = System.Guid.NewGuid().ToString(); // 文字列を一意な識別子として使用
                                var text = mv.WordVM.TextContent;
                                var size = mv.WordVM.SelectedFontSize;
                                var font = mv.WordVM.SelectedPdfFont;
                                var _color = System.Drawing.Color.FromArgb(
                                    mv.WordVM.SelectedColor.Brush.Color.A, //Alpha
                                    mv.WordVM.SelectedColor.Brush.Color.R, //Red
                                    mv.WordVM.SelectedColor.Brush.Color.G, //Green    
                                    mv.WordVM.SelectedColor.Brush.Color.B //Blue
                                );
                                // Keeps only the RGB part of the colour. For example, opaque red
                                // 0xFFFF0000 becomes 0xFF0000, which is 16711680; alpha is
                                // dropped.
                                int colorNum = _color.ToArgb() & int.Parse("FFFFFF", System.Globalization.NumberStyles.HexNumber);
                                // Style is a bit mask: bold 1, italic 2, underline 4, so bold with
                                // underline stores 5.
                                int flags = 0;
                                if (mv.WordVM.IsBold) flags += 1; // 太字,ビットで1
                                if (mv.WordVM.IsItalic) flags += 2; // 斜体,　ビットで2
                                if (mv.WordVM.IsUnderline) flags += 4; // 下線,　ビットで4

                                zindex++;
                                // The canvas element is placed at cellX/cellY shifted back into overlay
                                // coordinates, which is the inverse of the conversion at the start
                                // of this handler.
                                setTextblockToCanvasOL(
                                    CloneTextBlock((TextBlock)this.floatingStampText),
                                    this.floatingStampText.ActualWidth,
                                    this.floatingStampText.ActualHeight,
                                    cellX + center.X - imgCenter.X,
                                    cellY + center.Y - imgCenter.Y,
                                    textID, RotateDegree, zindex);
                                
                                
                                string baseName = viewModel.WordVM.FieldName;
                                string uniqueName = baseName; // 初期値

                                // A single copy keeps the field name as it is. With several copies
                                // each one gets baseName_N, where N is one more than the highest
                                // numeric suffix already in the table. Because each row is added
                                // before the next loop pass, copies number _1, _2 and so on.
                                // Existing Extra_1 and Extra_3 give Extra_4; names that do not
                                // split on '_' into exactly two parts count as 0.
                                if (issueCount != 1)
                                {
                                    // 既存のフィールド名を取得してリスト化
                                    var existingNames = mv.dataSet1.DataTableTextPlacement
                                        .AsEnumerable()
                                        .Select(r => r.Field<string>("FieldName"))
                                        .Where(name => name != null && name.StartsWith(baseName + "_"))
                                        .ToList();

                                    // _N の N を抽出して最大値を求める
                                    int maxIndex = existingNames
                                        .Select(name =>
                                        {
                                            var parts = name.Split('_');
                                            if (parts.Length == 2 && int.TryParse(parts[1], out int num))
                                                return num;
                                            return 0;
                                        })
                                        .DefaultIfEmpty(0)
                                        .Max(); // 最大のNを取得

                                    // 新しい名前を決定（例：Extra_1）
                                    uniqueName = $"{baseName}_{maxIndex + 1}";
                                }

                                DataRow newRow = mv.dataSet1.DataTableTextPlacement.NewRow();
                                newRow["Font"] = font;
                                newRow["Size"] = size;
                                newRow["ColorARGB"] = colorNum;
                                newRow["Text"] = text;
                                newRow["Top"] = fy; // 背景画像上の相対位置
                                newRow["Left"] = fx;
                                newRow["Style"] = flags;
                                newRow["Page"] = mv.PageVM.CurrentPage.Value; // 現在のページ番号
                                newRow["URL"] = mv.WordVM.linkText; // リンク先
                                newRow["ID"] = textID; // Canvas上の要素と対応付けるID
                                newRow["Width"] = this.floatingStampText.ActualWidth;
                                newRow["Height"] = this.floatingStampText.ActualHeight;
                                newRow["Rotation"] = RotateDegree;
                                newRow["zindex"] = zindex; // Zインデックス
                                newRow["FieldName"] = uniqueName;

                                mv.dataSet1.DataTableTextPlacement.Rows.Add(newRow);
                            }
                            // Leaves text mode once the whole batch is placed, so one click places
                            // one batch.
                            CurrnetMode_Cancel();
                        }
                        break;
                    case CanvasMode.DrawRectangle:
                        // Only starts the rectangle; canvas_MouseMove sizes it against
                        // RectStartPoint.
                        StartRectangle(e.GetPosition(this.canvasOverlay));
                        break;
                    case CanvasMode.Line:
                        DrawLine(e.GetPosition(this.canvasOverlay));
                        break;
                    // Records the press point and scroll offsets for panning, and returns before
                    // bEdited so that panning does not mark the document edited.
                    default:
                        this.dragStart = e.GetPosition(this.canvasOverlay);
                        this.startOffsetX = this.scrollViewer.HorizontalOffset;
                        this.startOffsetY = this.scrollViewer.VerticalOffset;
                        return;
                }
                // Reached by the stamp, text, rectangle and line modes, including stamp or text
                // mode with nothing floating.
                mv.bEdited = true;
            }else if(e.ChangedButton == MouseButton.Right)
            {
                // A right click cancels whatever mode is active.
                CurrnetMode_Cancel();

            }
        }

        /// <summary>
        /// In Line mode each click adds a vertex, and consecutive vertices are joined by a line.
        /// </summary>
        private void DrawLine(Point startPoint)
        {
            AddPoint(startPoint);
        }
        //ThumbをCanvasに追加（描線の頂点）
        private void AddPoint(Point pos)
        {
            // The thumb is centred on the click point by offsetting half its size, 7 pixels.
            const int thumbSize = 14;
            Thumb thumb = new Thumb
            {
                Width = thumbSize,
                Height = thumbSize,
                Background = System.Windows.Media.Brushes.Blue
            };

            // Thumbをクリックカーソルの中央に配置
            System.Windows.Controls.Canvas.SetLeft(thumb, pos.X - thumbSize / 2);
            System.Windows.Controls.Canvas.SetTop(thumb, pos.Y - thumbSize / 2);

            this.canvasOverlay.Children.Add(thumb);
            points.Add(thumb);

            // 子Thumbのドラッグを有効化
            EnableThumbDrag(thumb);

            // 2点以上で線を描く
            if (points.Count >= 2)
            {
                // Each new line joins the last two thumbs, so lines[i] always links points[i] and
                // points[i+1], which UpdateLines depends on.
                AddLine(points[points.Count - 2], points[points.Count - 1]);
            }
        }
        
        /// <summary>
        /// Moves the thumb by the drag change and then recomputes every line, so the lines attached
        /// on both sides follow it.
        /// </summary>
        private void EnableThumbDrag(Thumb thumb)
        {
            // ドラッグ中
            thumb.DragDelta += (s, e) =>
            {
                System.Windows.Controls.Canvas.SetLeft(thumb, System.Windows.Controls.Canvas.GetLeft(thumb) + e.HorizontalChange);
                System.Windows.Controls.Canvas.SetTop(thumb, System.Windows.Controls.Canvas.GetTop(thumb) + e.VerticalChange);
                UpdateLines(); // 線を更新
            };
        }
        // 線を描く
        private void AddLine(Thumb start, Thumb end)
        {
            var line = new System.Windows.Shapes.Line
            {
                Stroke = System.Windows.Media.Brushes.Red,
                StrokeThickness = 2
            };

            this.canvasOverlay.Children.Add(line);
            lines.Add(line);

            UpdateLines(); // 線の位置を更新
        }

        // 線の位置を更新
        private void UpdateLines()
        {
            // Line ends sit at thumb centres, left plus half the width; the loop relies on there
            // being one more point than lines.
            for (int i = 0; i < lines.Count; i++)
            {
                var start = points[i];
                var end = points[i + 1];

                lines[i].X1 = System.Windows.Controls.Canvas.GetLeft(start) + start.Width / 2;
                lines[i].Y1 = System.Windows.Controls.Canvas.GetTop(start) + start.Height / 2;

                lines[i].X2 = System.Windows.Controls.Canvas.GetLeft(end) + end.Width / 2;
                lines[i].Y2 = System.Windows.Controls.Canvas.GetTop(end) + end.Height / 2;
            }
        }
        
        /// <summary>
        /// Starts a 1x1 rectangle at the click, filling in defaults where nothing is chosen: colour
        /// index 1, the last opacity entry and the first thickness. Thickness is parsed from the
        /// combo box text as an integer.
        /// </summary>
        private void StartRectangle(Point startPoint)
        {
            RectStartPoint = startPoint;
            if (this.combobox_colorlist.SelectedItem == null)
            {
                this.combobox_colorlist.SelectedIndex = 1;
            }
            if (this.combobox_opacity.SelectedIndex == -1)
            {
                this.combobox_opacity.SelectedIndex = this.combobox_opacity.Items.Count - 1;
            }
            if (this.combobox_strokethickness.SelectedIndex == -1)
            {
                this.combobox_strokethickness.SelectedIndex = 0;
            }
            int selectedThickness = int.Parse(combobox_strokethickness.Text);
            var color = this.combobox_colorlist.SelectedItem as SolidColorBrush;
            // Opacity is the index times 0.25, so index 2 gives 0.5. Index 0 instead gives a
            // transparent fill at full opacity, leaving just the outline.
            int opacityIndex = this.combobox_opacity.SelectedIndex;
            this.tempRect = new System.Windows.Shapes.Rectangle
            {
                Height = 1,
                Width = 1,
                Stroke = color,
                StrokeThickness = selectedThickness,
                Fill = color, // 背景色を設定
                Focusable = true,
                Opacity = opacityIndex * 0.25,
            };
            if (opacityIndex == 0)
            {
                this.tempRect.Fill = Brushes.Transparent;
                this.tempRect.Opacity = 1;
            }
            // A new GUID in Tag identifies this rectangle.
            this.tempRect.Tag = Guid.NewGuid().ToString();
            this.tempRect.GotFocus += (s, e) =>
            {
                SelectElement((UIElement)s);
                e.Handled = true;
            };
            this.tempRect.MouseRightButtonUp += Element_MouseRightButtonUp;
            this.tempRect.LostFocus += (s, e) =>
            {
                ClearAllAdorners();
                return;
            };

            System.Windows.Controls.Canvas.SetLeft(this.tempRect, startPoint.X);  // X
            System.Windows.Controls.Canvas.SetTop(this.tempRect, startPoint.Y);  // Y
            // The large ZIndex puts the new rectangle above overlay elements with lower ZIndex
            // values.
            Panel.SetZIndex(this.tempRect, 1000000);
            this.canvasOverlay.Children.Add(tempRect);

            //Transformグループをあらかじめ定義
            System.Windows.Media.TransformGroup tg = new TransformGroup();
            // The rotation centre is taken from the 1x1 starting size, so it is (0.5, 0.5) at this
            // point.
            RotateTransform rotateTransform = new RotateTransform(0);
            rotateTransform.CenterX = this.tempRect.Width / 2;
            rotateTransform.CenterY = this.tempRect.Height / 2;
            tg.Children.Add(rotateTransform);
            TranslateTransform dragTransform = new TranslateTransform();
            tg.Children.Add(dragTransform);
            this.tempRect.RenderTransform = tg;

            // The transform group with its rotate and translate parts is already in place when
            // EnableDrag is attached.
            EnableDrag(this.tempRect);
        }

        //floatingStampからCanvasに書き出すための複製
        private TextBlock CloneTextBlock(TextBlock original)
        {
            // Makes a separate element for each placed text, carrying the visible settings of the
            // floating text; BlockLineHeight is always set, so LineHeight is applied exactly.
            return new TextBlock
            {
                Text = original.Text,
                FontFamily = original.FontFamily,
                FontSize = original.FontSize,
                Foreground = original.Foreground,
                FontWeight = original.FontWeight,
                FontStyle = original.FontStyle,
                TextDecorations = original.TextDecorations,
                Background = original.Background,
                TextAlignment = original.TextAlignment,
                Padding = original.Padding,
                Margin = original.Margin,
                LineHeight = original.LineHeight,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
        }
    }
}
