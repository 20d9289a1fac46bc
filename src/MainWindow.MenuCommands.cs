/*
 * Handles the main window's toolbar and menu commands: saving, printing, zooming, closing, and
 * placing text, rectangle and hidden-text objects on the page overlay. Each placed object exists
 * twice, as a UI element on canvasOverlay and as a row in the stamp, text or rectangle placement
 * table of the view model's dataSet1. The element's Tag string equals the row's ID, and that link
 * is how z-order changes, removals and page moves reach both sides. Saving and printing go through
 * viewModel.savePagesToPDF, with a scale-mode code taken from five radio buttons. Paper sizes come
 * as JSON from a separate worker process and become buttons that create blank pages.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using Newtonsoft.Json;
using PdfiumViewer;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using static PDFNET.DataSet1;

namespace PDFNET
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sets the overlay z-index of an element and copies the same value into the zindex column
        /// of every placement row whose ID equals the element's Tag. All three tables are searched
        /// because the ID alone does not say which table holds the object. Without a non-empty
        /// string Tag or a mainViewModel DataContext, only the on-screen order changes.
        /// </summary>
        private void changeZindex(UIElement stampObject, int newZindex)
        {
            Panel.SetZIndex(stampObject, newZindex);
            string? id = (stampObject as FrameworkElement)?.Tag as string;
            mainViewModel? vm = this.DataContext as mainViewModel;

            if (vm != null && !string.IsNullOrEmpty(id))
            {
                var rows = vm.dataSet1.DataTableStampPlacement.Select($"ID = '{id}'");
                foreach (var row in rows)
                {
                    row["zindex"] = newZindex;
                }
                var trows = viewModel.dataSet1.DataTableTextPlacement.Select($"ID = '{id}'");
                foreach (var row in trows)
                {
                    row["zindex"] = newZindex;
                }
                var rrows = viewModel.dataSet1.DataTableRectPlacement.Select($"ID = '{id}'");
                foreach (var row in rrows)
                {
                    row["zindex"] = newZindex;
                }
                // AcceptChanges commits the zindex edits, so the rows no longer count as modified
                // in any of the three tables.
                vm.dataSet1.DataTableStampPlacement.AcceptChanges();
                vm.dataSet1.DataTableTextPlacement.AcceptChanges();
                vm.dataSet1.DataTableRectPlacement.AcceptChanges();
            }
        }        

        /// <summary>
        /// Removes a placed object from the data and from the overlay. Rows are deleted only when
        /// the Tag is a non-empty string. The element itself is taken off the canvas and out of the
        /// selection whenever the view model is found.
        /// </summary>
        private void removeObject(UIElement stampObject)
        {
            string? id = (stampObject as FrameworkElement)?.Tag as string;
            mainViewModel? vm = this.DataContext as mainViewModel;

            if (vm != null)
            {
                if (!string.IsNullOrEmpty(id))
                {
                    var rows = vm.dataSet1.DataTableStampPlacement.Select($"ID = '{id}'");
                    foreach (var row in rows)
                    {
                        row.Delete();
                    }
                    var trows = viewModel.dataSet1.DataTableTextPlacement.Select($"ID = '{id}'");
                    foreach (var row in trows)
                    {
                        row.Delete();
                    }
                    var rrows = viewModel.dataSet1.DataTableRectPlacement.Select($"ID = '{id}'");
                    foreach (var row in rrows)
                    {
                        row.Delete();
                    }
                    // A row marked by Delete stays in its table in the Deleted state until
                    // AcceptChanges, which removes it for good, so afterwards the deletion cannot
                    // be rolled back with RejectChanges.
                    vm.dataSet1.DataTableStampPlacement.AcceptChanges();
                    vm.dataSet1.DataTableTextPlacement.AcceptChanges();
                    vm.dataSet1.DataTableRectPlacement.AcceptChanges();
                }

                canvasOverlay.Children.Remove(stampObject);
                selectedElements.Remove(stampObject as FrameworkElement);
                // Clears the current selection so it no longer points at the element that was just
                // removed from the canvas.
                SelectedElement = null;

            }
        }

        private void button_saveNewFile_Click(object sender, RoutedEventArgs e)
        {
            // "output.pdf" is only the file name suggested in the dialog; the folder comes from
            // the current document path.
            saveNewFile("output.pdf");
        }

        /// <summary>
        /// Asks for a target path and, when the user confirms, makes it the current document path
        /// and the window title before writing the pages. Returns the chosen path, or an empty
        /// string if the dialog is cancelled; in that case nothing is written and the view model is
        /// left unchanged.
        /// </summary>
        private string saveNewFile(string filePath)
        {
            string fileName = "";
            SaveFileDialog sfd = new SaveFileDialog()
            {
                Title = "PDFファイルを保存",
                Filter = "PDFファイル (*.pdf)|*.pdf|すべてのファイル (*.*)|*.*",
                FileName = System.IO.Path.GetFileName(filePath),
                InitialDirectory = System.IO.Path.GetDirectoryName(viewModel.FirstFileName)
            };

            if (sfd.ShowDialog() == true)
            {
                fileName = sfd.FileName;
                // The five radio buttons map to the codes "0" through "4", tested in order. If
                // none is checked, the code stays empty, the same value the print paths pass.
                string scaleMode = "";
                if (radiobutton1.IsChecked == true) scaleMode = "0";
                if (radiobutton2.IsChecked == true) scaleMode = "1";
                if (radiobutton3.IsChecked == true) scaleMode = "2";
                if (radiobutton4.IsChecked == true) scaleMode = "3";
                if (radiobutton5.IsChecked == true) scaleMode = "4";
                // The path is stored before writing, so later plain saves from button_Embed_Click
                // write straight to this file without asking again.
                viewModel.FirstFileName = fileName;
                viewModel.WindowTitle = viewModel.FirstFileName;
                viewModel.savePagesToPDF(fileName, scaleMode);
            }
            return fileName;
        }

        /// <summary>
        /// Writes the project through saveZipFile instead of savePagesToPDF, and only after a PDF
        /// path that passes IsValidFilePath exists. A progress window is shown around the call.
        /// </summary>
        private void button_saveAS_Click(object sender, RoutedEventArgs e)
        {
            if (!viewModel.IsValidFilePath(viewModel.FirstFileName))
            {
                System.Windows.MessageBox.Show("有効なPDFファイルがありません。一度発行してから保存してください。");
                return;
            }

            Window progress = showProgresswindow("保存中", "保存中です。しばらくお待ちください...", this);
            viewModel.saveZipFile();
            hideProgresswindow(progress);


        }

        /// <summary>
        /// Checks that a path is usable as a save target: not blank, no invalid path characters, an
        /// existing parent folder, a file-name part and an extension. It does not test write
        /// permission or whether the file already exists. A relative path is resolved against the
        /// current directory, and any exception from path handling returns false. Example:
        /// "C:\out\doc" returns false even when C:\out exists, because there is no extension.
        /// </summary>
        public bool CanSaveFilePath(string path)
        {

            if (string.IsNullOrWhiteSpace(path))
                return false;

            try
            {
                // 無効な文字チェック
                if (path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                    return false;

                // フルパス化
                string fullPath = System.IO.Path.GetFullPath(path);

                // 親ディレクトリの存在確認
                string? dir = System.IO.Path.GetDirectoryName(fullPath);
                // For a root such as "C:\" GetDirectoryName returns null, so a root path is
                // rejected here.
                if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir))
                    return false;

                // ファイル名部分だけ取る
                string fileName = System.IO.Path.GetFileName(fullPath);
                // A path that ends in a directory separator has an empty file-name part.
                if (string.IsNullOrEmpty(fileName))
                    return false;

                // 拡張子があるかチェック（保存ファイルなので）
                if (!System.IO.Path.HasExtension(fullPath))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// The save prompt appears only when the document has been edited and the licence flag is
        /// set. Cancel stops the close before anything else runs, so no settings are saved and the
        /// updater is not started. Yes saves the project; No just continues.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            var vm = DataContext as mainViewModel;
            if (vm != null)
            {
                if (vm.bEdited && vm.IsLicensed)
                {
                    var result = System.Windows.MessageBox.Show("PDFは編集中です。保存しますか？", "確認", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Yes);
                    if (result == MessageBoxResult.Cancel)
                    {
                        e.Cancel = true;
                        return;
                    }
                    if (result == MessageBoxResult.Yes)
                    {
                        viewModel.saveZipFile();
                    }
                }
                // Errors while deleting the temporary stamp file are ignored, so a locked file
                // cannot stop the window from closing.
                if (File.Exists(tempStampPath))
                {
                    try
                    {
                        File.Delete(tempStampPath);
                    }
                    catch
                    {
                    }
                }
                // ウィンドウを閉じる前に設定を保存
                vm.SaveFavoriteState();
                // When the window is maximized, the stored bounds are the primary screen's work
                // area (the screen minus the taskbar), not the window's own position and size.
                if (WindowState == WindowState.Maximized)
                {
                    // 作業領域を取得
                    Rect workArea = SystemParameters.WorkArea; // タスクバーを除外した領域
                    double left = workArea.Left;
                    double top = workArea.Top;
                    double width = workArea.Width;
                    double height = workArea.Height;

                    // プロパティに保存
                    Properties.Settings.Default.WindowLeft = left;
                    Properties.Settings.Default.WindowTop = top;
                    Properties.Settings.Default.WindowWidth = width;
                    Properties.Settings.Default.WindowHeight = height;
                    Properties.Settings.Default.Save();
                }
                else
                {
                    Properties.Settings.Default.WindowLeft = Left;
                    Properties.Settings.Default.WindowTop = Top;
                    Properties.Settings.Default.WindowWidth = Width;
                    Properties.Settings.Default.WindowHeight = Height;
                    Properties.Settings.Default.Save();
                }

            }

            // updater フォルダの pdfnetupdater.exe を起動
            string currentPath = AppDomain.CurrentDomain.BaseDirectory;

            // The updater runs on every close that is not cancelled, even when no view model is
            // found. Its path is built from the application base directory.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = System.IO.Path.Combine(currentPath, "updater", "pdfnetupdater.exe"),
                WorkingDirectory = currentPath
            };

            Process.Start(startInfo);

        }

        private void button_License_Click(object sender, RoutedEventArgs e)
        {
            ShowAboutWindow(viewModel.bFreeLicense);
        }

        /// <summary>
        /// Opens the About window modally. Once it closes, its FreeLicense value is copied back to
        /// the view model, however the window was closed.
        /// </summary>
        private void ShowAboutWindow(bool bFreeLicense)
        {
            var aboutWindow = new aboutWindow(bFreeLicense);
            aboutWindow.ShowDialog(); // モーダルで表示
            viewModel.bFreeLicense = aboutWindow.FreeLicense;
            RefreshLicenseText();

        }

        private void RefreshLicenseText()
        {
        }

        /// <summary>
        /// Collects the FieldName of every text placement row except rows equal to
        /// ExcludeFieldName, and passes them to wordWindow as names already taken. Duplicates are
        /// kept. With the default empty exclusion, rows with an empty FieldName are left out.
        /// </summary>
        private List<string> ReservedFieldNames(string ExcludeFieldName = "")
        {
            var reserved = new List<string>();
            foreach (DataTableTextPlacementRow row in viewModel.dataSet1.DataTableTextPlacement.Rows)
            {
                if (row.FieldName != ExcludeFieldName)

                { reserved.Add(row.FieldName); }
            }
            return reserved;
        }
        /// <summary>
        /// Does nothing unless at least one page is selected. After the dialog returns OK with
        /// non-empty text, a floating TextBlock is built from the word settings and put on the
        /// overlay in DrawText mode. An empty text or a cancelled dialog resets the mode instead.
        /// </summary>
        private void button_word_Click(object sender, RoutedEventArgs e)
        {
            viewModel.CurrentMode = CanvasMode.None;

            if (viewModel.PageVM.SelectedPages.Count == 0) { return; };
            // ここに挿入したい文字列を入力
            viewModel.WordVM.FreeLicense = viewModel.bFreeLicense;
            var wordWindow = new wordWindow(viewModel.WordVM, ReservedFieldNames());
            bool? result = wordWindow.ShowDialog();
            if (result == true)
            {
                if (viewModel.WordVM.TextContent.Length > 0)
                {
                    CurrnetMode_Cancel();
                    viewModel.CurrentMode = CanvasMode.DrawText;

                    // 96/72 turns a point size into WPF device-independent pixels: 12 pt becomes
                    // 12 × 1.333 = 16 px. Line height is set to 1.2 times that value.
                    double API2WPF = 96.0 / 72.0;
                    double fontSize = viewModel.WordVM.FontSize * API2WPF;
                    // TextBlock を作成（--- fontSize はAPI基準、そのため125%(=96(*0.72))をかけている
                    var tb = new TextBlock
                    {
                        Text = viewModel.WordVM.TextContent,//TBtext
                        FontFamily = viewModel.WordVM.FontFamily,//TBfontFamily
                        FontSize = fontSize,
                        Foreground = viewModel.WordVM.ForegroundBrush, //TBforegroundBrush,
                        FontWeight = viewModel.WordVM.FontWeight, // TBfontWeight,
                        FontStyle = viewModel.WordVM.FontStyle,   // TBfontStyle,
                        TextDecorations = viewModel.WordVM.TextBoxTextDecorations,   // TBtextBoxTextDecorations,
                        Background = Brushes.Transparent,
                        LineHeight = fontSize * 1.2, //一旦1.2倍
                        LineStackingStrategy = LineStackingStrategy.MaxHeight,
                    };

                    floatingStampText = tb;
                    // The very high z-index keeps the floating text above every placed object
                    // while it is being positioned. floatingStampText keeps the reference for the
                    // DrawText handlers.
                    Panel.SetZIndex(floatingStampText, 1000000);
                    canvasOverlay.Children.Add(floatingStampText);
                    // The transform is built in Loaded because ActualWidth and ActualHeight are
                    // still zero before layout. Rotation and scaling pivot on the block's centre:
                    // a 200×40 block turns around (100, 20). A page rotated 90 gives a −90° turn.
                    // A zoom of 1.5 on a 125% display scales by 1.875.
                    tb.Loaded += (s, e) =>
                    {
                        var dpi = VisualTreeHelper.GetDpi(tb);
                        double width = tb.ActualWidth;
                        double height = tb.ActualHeight;
                        double cx = width / 2.0;
                        double cy = height / 2.0;

                        var transformGroup = new TransformGroup();

                        // 回転（←で初期化）
                        transformGroup.Children.Add(new RotateTransform(-viewModel.PageVM.SelectedPage.Rotation, cx, cy));

                        // スケール（←で初期化）
                        transformGroup.Children.Add(new ScaleTransform(viewModel.Zoom * dpi.DpiScaleX,
                                                                        viewModel.Zoom * dpi.DpiScaleY,
                                                                        cx, cy));

                        floatingStampText.RenderTransform = transformGroup;
                    };
                    floatingStampText.MouseDown += (s, e) => { SelectElement((UIElement)s); };
                }
                else { CurrnetMode_Cancel(); }
            }
            else { CurrnetMode_Cancel(); }

        }
        /// <summary>
        /// Gives column 5 the window width left over after columns 0–4, then rescales the page. If
        /// the remainder is zero or negative, column 5 keeps its old width, but UpdatePageScale
        /// still runs.
        /// </summary>
        private void ReCalcColumnWidth()
        {
            int dynamicWidth = ActualWidthSize(); // 0～4列目以外の幅を計算
            if (dynamicWidth > 0)
            {
                mainGrid.ColumnDefinitions[5].Width = new GridLength(dynamicWidth);
            }
            UpdatePageScale();

        }
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {

            // Waiting for ApplicationIdle lets the layout pass caused by the resize finish first,
            // so the column widths read in ActualWidthSize reflect the new window size.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ReCalcColumnWidth();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        }

        private int ActualWidthSize()
        {
            // UpdateLayout forces a layout pass right away so the ActualWidth values are current.
            // Example: a 1600-wide window whose first five columns total 620 gives 980. The
            // fraction is cut off by the int cast.
            UpdateLayout();
            var actualWidth = this.ActualWidth;
            var sumWidth = mainGrid.ColumnDefinitions.Take(5).Sum(cd => cd.ActualWidth);// 0,1,2,3,4列目の幅を取得


            return (int)(actualWidth - sumWidth);

        }
        private int ActualHeigtSize()
        {
            var actualHeight = this.ActualHeight;
            return (int)actualHeight;
        }





        /// <summary>
        /// On first use, selectScale is seeded from the current zoom. Each click switches to fixed
        /// scale mode and multiplies by 1.3, capped at 100: 1.0 becomes 1.3, then 1.69.
        /// </summary>
        private void button_zoomin_Click(object sender, RoutedEventArgs e)
        {
            if (selectScale == 0) selectScale = viewModel.Zoom;

            radio_fixed.IsChecked = true;
            textbox_scale.IsEnabled = true;
            selectScale *= 1.3;
            if (selectScale > 100)
            {
                selectScale = 100;
            }
            currentScaleMode = ScaleMode.Fixed;
            UpdatePageScale();
        }

        private void button_zoomout_Click(object sender, RoutedEventArgs e)
        {
            if (selectScale == 0) selectScale = viewModel.Zoom;

            radio_fixed.IsChecked = true;
            textbox_scale.IsEnabled = true;
            // Zooming out divides by 1.3 with a floor of 0.1, so 1.0 becomes about 0.769 and the
            // two buttons undo each other exactly until a limit is reached.
            selectScale /= 1.3;
            if (selectScale < 0.1)
            {
                selectScale = 0.1;
            }
            currentScaleMode = ScaleMode.Fixed;
            UpdatePageScale();
        }
        private void canvasOverlay_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            // Touch manipulation is limited to panning and pinch-zoom; rotation gestures are not
            // reported.
            e.Mode = ManipulationModes.Translate | ManipulationModes.Scale;
            e.Handled = true;
        }
        private void canvasOverlay_TouchDown(object sender, TouchEventArgs e)
        {
            // Canvas 自身がタッチされた場合、すべてのアドーナーを消去
            if (e.Source == canvasOverlay)
            {
                ClearAllAdorners();
            }
        }

        /// <summary>
        /// The print button only opens its own context menu below itself; the menu items do the
        /// actual printing.
        /// </summary>
        private void button_print_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
            return;
        }

        private void MenuItemPrintPreview_Click(object sender, RoutedEventArgs e)
        {

            // Pages are written with an empty scale code to a fixed file in the temp folder, and
            // any previous copy is deleted first. Any exception while saving or previewing
            // produces the same error message.
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "temp_print.pdf");
            try
            {
                if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath);

                viewModel.savePagesToPDF(tempPath, "");
                // 出力したPDFをプレビュー表示
                var previewWindow = new PdfPreviewWindow(tempPath);
                previewWindow.ShowDialog();  // モーダルでプレビュー表示（ブラウザいらず）
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("印刷プレビューの表示に失敗しました。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Writes the same temp file as the preview, without deleting it first, and sends it to the
        /// default printer.
        /// </summary>
        private void MenuItemDefaultPrinter_Click(object sender, RoutedEventArgs e)
        {

            //デフォルトプリンターで印刷

            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "temp_print.pdf");
            viewModel.savePagesToPDF(tempPath, "");
            PDFPrint(tempPath);
        }
        /// <summary>
        /// Prints a PDF with PdfiumViewer through System.Drawing.Printing. A missing file returns
        /// silently. A null or empty printer name falls back to the system default printer. A name
        /// that PrinterSettings reports as invalid throws InvalidOperationException. The document
        /// is disposed after Print returns.
        /// </summary>
        private void PDFPrint(string PDFfile, string PrinterName = null, short Copies = 1)
        {
            if (!File.Exists(PDFfile)) return;

            using (var doc = PdfiumViewer.PdfDocument.Load(PDFfile))
            {
                var printerSettings = new PrinterSettings
                {
                    Copies = Copies
                };
                if(!string.IsNullOrEmpty(PrinterName))
                {
                    printerSettings.PrinterName = PrinterName;
                }
                else
                {
                    printerSettings.PrinterName = new PrinterSettings().PrinterName;
                }

                if (!printerSettings.IsValid)
                {
                    throw new InvalidOperationException(@"指定したプリンタ '" + printerSettings.PrinterName + @"' は存在しません。");
                }

                PrintDocument pd = doc.CreatePrintDocument();
                pd.PrinterSettings = printerSettings;
                pd.Print();
            }
        }




        private void btnRectangle_Click(object sender, RoutedEventArgs e)
        {
            // Ends any current mode, for example a floating text, before switching to rectangle
            // drawing.
            CurrnetMode_Cancel();
            viewModel.CurrentMode = CanvasMode.DrawRectangle;
        }
        /// <summary>
        /// Finishes a rectangle drag by storing it as a row in page-relative fractions measured
        /// from its centre. It runs only in rectangle mode while a tempRect is being drawn.
        /// </summary>
        private void canvasOverlay_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.CurrentMode == CanvasMode.DrawRectangle && tempRect != null)
            {
                //ページ中央に書くための補正値
                double marginX = (canvasGrid.Width - imagePage.ActualWidth) / 2;
                double marginY = (canvasGrid.Height - imagePage.ActualHeight) / 2;
                int Rotation = -(viewModel.PageVM.SelectedPage.Rotation);//ページの回転方向と同じ回転


                // 相対幅・高さの取得（PDF座標系に合わせて %に変換）
                double relWidth = tempRect.Width / imagePage.ActualWidth;
                double relHeight = tempRect.Height / imagePage.ActualHeight;

                // 中心位置を基準に相対位置を計算（%で保存）
                double relX = ((Canvas.GetLeft(tempRect) - marginX) / imagePage.ActualWidth) + relWidth / 2;
                double relY = ((Canvas.GetTop(tempRect) - marginY) / imagePage.ActualHeight) + relHeight / 2;

                // 色変換
                var color = ((SolidColorBrush)tempRect.Stroke).Color;
                // Packs the stroke colour as 0xRRGGBB and drops alpha: R 255, G 128, B 0 gives
                // 16711680 + 32768 + 0 = 16744448.
                int colorValue = (color.R << 16) | (color.G << 8) | color.B;
                // The shared zindex counter goes up, so each new rectangle sits above earlier
                // objects; the same value is stored in the row.
                zindex++;
                Panel.SetZIndex(tempRect, zindex);
                //DataSetに持たせるにはDataRowで持つほうが良いと判断[2025-03-21]
                DataRow rownewObj = viewModel.dataSet1.DataTableRectPlacement.NewRow();
                var opacity = tempRect.Opacity;
                // A transparent fill is stored as opacity 0. The Size column holds opacity, Style
                // holds stroke thickness and URL holds the current link text.
                if (tempRect.Fill is SolidColorBrush fill && fill.Color == Colors.Transparent)
                {
                    opacity = 0.0;
                }

                rownewObj["Size"] = opacity;
                rownewObj["ColorARGB"] = colorValue;
                rownewObj["Top"] = relY;
                rownewObj["Left"] = relX;
                rownewObj["Style"] = tempRect.StrokeThickness;
                rownewObj["Page"] = viewModel.PageVM.CurrentPage.Value;
                rownewObj["URL"] = viewModel.WordVM.linkText;
                // The ID taken from the element's Tag is the key that changeZindex and
                // removeObject use to find this row.
                rownewObj["ID"] = tempRect.Tag.ToString();
                rownewObj["Width"] = relWidth;
                rownewObj["Height"] = relHeight;
                rownewObj["Rotation"] = Rotation;
                rownewObj["zindex"] = zindex;   //四角は他のやつより後に書く前提

                viewModel.dataSet1.DataTableRectPlacement.Rows.Add(rownewObj);

                // Clearing tempRect means a later MouseUp without a new drag does nothing.
                canvasOverlay.ReleaseMouseCapture();
                tempRect = null;
            }
        }

        /// <summary>
        /// Does nothing when there are no pages. Without a valid current path it falls back to the
        /// Save As dialog and stops there; otherwise it overwrites the current file, showing a
        /// progress window.
        /// </summary>
        private void button_Embed_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.PageVM.PdfPages.Count == 0) { return; }
            if (!viewModel.IsValidFilePath(viewModel.FirstFileName))
            {
                saveNewFile(viewModel.FirstFileName);
                return;
            }
            Window progress = showProgresswindow("保存中", "保存中です。しばらくお待ちください...", this);
            string scaleMode = "";
            if (radiobutton1.IsChecked == true) scaleMode = "0";
            if (radiobutton2.IsChecked == true) scaleMode = "1";
            if (radiobutton3.IsChecked == true) scaleMode = "2";
            if (radiobutton4.IsChecked == true) scaleMode = "3";
            if (radiobutton5.IsChecked == true) scaleMode = "4";

            viewModel.savePagesToPDF(viewModel.FirstFileName, scaleMode);
            hideProgresswindow(progress);
        }

        private void button_stamp2anoterpage_Click(object sender, RoutedEventArgs e)
        {
            // Comparing a null CurrentPage with 1 gives false, which is why null is checked
            // separately below.
            if (viewModel.PageVM.CurrentPage < 1)
            {
                System.Windows.MessageBox.Show("移動元ページを選択してください。");
                return;
            }

            int pageTotalNum = viewModel.PageVM.PdfPages.Count;
            if (pageTotalNum == 1) { return; }
            var currentpage = viewModel.PageVM.CurrentPage;
            if (currentpage == null) { return; }
            int suggestpage = (int)currentpage + 1;
            // The suggestion is the next page, wrapping around: on page 5 of 5 it suggests page 1.
            if (suggestpage > pageTotalNum) { suggestpage = 1; }


            // 入力ボックスを表示してページ番号を受け取る
            string input = SimpleInputBox.Show(
                $"どのページへスタンプを移動しますか？\r\n現在のページ:{currentpage}\r\n( 1～{pageTotalNum} )"
                , "別ページへスタンプを移動", suggestpage.ToString());
            if (input != null)
            {

                int inputpage = 0;
                // Any input that is not a number, is outside 1..pageTotalNum, or equals the
                // current page ends the move without a message.
                if (int.TryParse(input, out inputpage) == false) { return; }
                if (inputpage < 1 || inputpage > pageTotalNum) { return; }

                if (inputpage == currentpage) { return; }

                // The overwrite prompt appears only when the rectangle table already has rows on
                // the target page.
                if ((viewModel.dataSet1.DataTableRectPlacement.AsEnumerable()).Any(row => row.Page == inputpage))
                {
                    if (System.Windows.MessageBox.Show("移動先にはすでにスタンプがあります。\r\n移動して宜しいですか？", "確認", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
                    { return; }
                }

                // Rows in all three placement tables on the current page move together, and the
                // overlay is then redrawn for the current page.
                foreach (DataTableStampPlacementRow row in viewModel.dataSet1.DataTableStampPlacement.Where(row => row.Page == currentpage))
                {
                    row["page"] = input;//ここでinputは文字列
                }
                foreach (DataTableRectPlacementRow row in viewModel.dataSet1.DataTableRectPlacement.Where(row => row.Page == currentpage))
                {
                    row["page"] = input;//ここでinputは文字列
                }
                foreach (DataTableTextPlacementRow row in viewModel.dataSet1.DataTableTextPlacement.Where(row => row.Page == currentpage))
                {
                    row["page"] = input;//ここでinputは文字列
                }
                RedrawStampsForCurrentPage();

            }
        }




        /// <summary>
        /// PDFNETWorker.exe から UTF-8 JSON を受け取り、
        /// PaperInfo のリストにデシリアライズして返す。
        /// </summary>
        public List<PaperInfo> GetPaperInfosFromWorker()
        {
            // プロセス起動情報を設定
            var psi = new ProcessStartInfo
            {
                FileName = Config.workerPath,
                Arguments = "getpagesizes",       // Worker 側で受け取るコマンド
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            string json;
            // Both pipes are read to the end before WaitForExit, standard error in parallel, so
            // neither full pipe buffer can deadlock the worker.
            using (var proc = Process.Start(psi)!)
            {
                var stderr = proc.StandardError.ReadToEndAsync();
                // 標準出力を読み込む
                json = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                if (proc.ExitCode != 0)
                {
                    // エラーメッセージも取って表示
                    string err = stderr.Result;
                    MessageBox.Show("PDFNETWorker failed: " + err);
                    return null;
                }

            }

            return JsonConvert.DeserializeObject<List<PaperInfo>>(json);
        }

        /// <summary>
        /// Rebuilds the paper-size list with one button per PaperInfo. The list is cleared first,
        /// so calling it again does not duplicate buttons. The worker call runs on the calling
        /// thread, and nothing changes if it returns null.
        /// </summary>
        private async void LoadPaperSizes()
        {
            var infos = GetPaperInfosFromWorker();
            if (infos == null) return;
            // UI スレッドで StackPanel に追加
            Dispatcher.Invoke(() =>
            {
                stackpanel_papersize.Children.Clear();
                foreach (var info in infos)
                {
                    var btn = new Button
                    {
                        Content = $"{info.Name}  ({info.Width}×{info.Height})",
                        Tag = info,               // クリック時に参照できるよう格納
                        Margin = new Thickness(2),
                        Padding = new Thickness(4),
                        HorizontalContentAlignment = HorizontalAlignment.Left
                    };
                    btn.Click += PaperSizeButton_Click;
                    stackpanel_papersize.Children.Add(btn);
                }
            });
        }


        /// <summary>
        /// Only a Button whose Tag is a PaperInfo is handled. It creates a blank page from that
        /// size and unchecks TB_Drop2.
        /// </summary>
        private void PaperSizeButton_Click(object sender, RoutedEventArgs e)
        {
            // sender は Button
            if (sender is Button b && b.Tag is PaperInfo info)
            {
                // ここでやりたい処理を呼び出し
                viewModel.MakeBrankPage(info.Name, info.Width, info.Height);
                TB_Drop2.IsChecked = false;
            }
        }
        private void btnLine_Click(object sender, RoutedEventArgs e)
        {
            viewModel.CurrentMode = CanvasMode.Line;
        }

        /// <summary>
        /// Keeps one hidden-text row per page under the ID "hidetext_P" plus the page number, for
        /// example "hidetext_P3". A first use creates it with default values.
        /// </summary>
        private void button_hidetext_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.PageVM.SelectedPages.Count == 0) { return; };

            var dt = viewModel.dataSet1.DataTableTextPlacement;
            string ID = $"hidetext_P{viewModel.PageVM.CurrentPage.Value}";

            var existingRow = dt.AsEnumerable().FirstOrDefault(r => r.Field<string>("ID") == ID); ;
            DataTableTextPlacementRow foundrow;
            if (existingRow == null)
            {
                foundrow = dt.NewDataTableTextPlacementRow();
                foundrow["Font"] = viewModel.WordVM.FontFamily;
                // 10 × 96 / 72 gives about 13.33, a 10-point size in device-independent pixels.
                double APIsize = 10.0 * 96 / 72;//初期値。記録はしてない。
                foundrow["Size"] = APIsize;
                foundrow["ColorARGB"] = 0;
                foundrow.ID = ID;
                foundrow.Text = "";
                foundrow["Top"] = 0;
                foundrow["Left"] = 0;
                foundrow["Style"] = 0;
                foundrow["Page"] = viewModel.PageVM.CurrentPage.Value;
                foundrow["URL"] = viewModel.WordVM.linkText;
                foundrow["Width"] = 0;
                foundrow["Height"] = 0;
                foundrow["Rotation"] = 0;
                foundrow["zindex"] = 0;

                // The row is added before the dialog opens, so it stays in the table with empty
                // text if the dialog is cancelled.
                dt.AddDataTableTextPlacementRow(foundrow);
            }
            else { foundrow = existingRow; }
            //foundrowが書き換え対象。とりあえず一個しか保存しない



            viewModel.WordVM.FreeLicense = viewModel.bFreeLicense;
            var wordWindow = new wordWindow(viewModel.WordVM, ReservedFieldNames(), foundrow, "隠しテキスト");
            // The dialog is pre-filled with the stored text, so reopening it edits the page's
            // existing hidden text.
            wordWindow.textbox_words.Text = foundrow.Text;
            bool? result = wordWindow.ShowDialog();
            if (result == true)
            {
                // Only the Text column is written here; the other columns keep the values they had
                // when the row was created.
                foundrow["Text"] = viewModel.WordVM.TextContent;

                double fontSize = 10;

                var tb = new TextBlock
                {
                    Text = viewModel.WordVM.TextContent,//TBtext
                    FontFamily = viewModel.WordVM.FontFamily,//TBfontFamily
                    FontSize = fontSize,
                    Foreground = viewModel.WordVM.ForegroundBrush, //TBforegroundBrush,
                    FontWeight = viewModel.WordVM.FontWeight, // TBfontWeight,
                    FontStyle = viewModel.WordVM.FontStyle,   // TBfontStyle,
                    TextDecorations = viewModel.WordVM.TextBoxTextDecorations,   // TBtextBoxTextDecorations,
                    Background = Brushes.Transparent,
                    LineHeight = fontSize * 1.2,
                    LineStackingStrategy = LineStackingStrategy.MaxHeight,
                };
                // A z-index of 0 keeps the hidden text below placed objects, which get positive
                // z-index values from the zindex counter.
                Panel.SetZIndex(tb, 0);   //スタンプはぜんぶ隠しテキストより前に置く前提
                canvasOverlay.Children.Add(tb);
            }
            else { CurrnetMode_Cancel(); }

        }

        private void togglebutton_hideTreeView_Checked(object sender, RoutedEventArgs e)
        {
            // Gives the tree view column a fixed 180 width. It returns before the rotation and the
            // width recalculation while TB_RotateTransform is not yet available.
            TreeViewColumn.Width = new GridLength(180);
            if (TB_RotateTransform == null) { return; }
            TB_RotateTransform.Angle = (togglebutton_hideTreeView.IsChecked == true ? 0 : 90);
            ReCalcColumnWidth();

        }
    }
}
