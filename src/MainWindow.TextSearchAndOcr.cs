/*
 * Handles part of the main window: folding the side panels, pulling text out of the working PDF,
 * showing tagged text as a table that can go to Excel, keyword search, and OCR of a page image.
 * Text extraction first asks Pdfium for the page text and turns to the view model's external
 * runners only when that comes back empty. Search keeps its results in three places that must stay
 * in step: AllHits, the per-page HitsByPage dictionary and the result combo box.
 * button_search_Click clears all three, Search fills them from the open PDF, and SearchAsync then
 * appends hits from the folder tree. Picking a result from another file rebuilds HitsByPage for
 * that file only. OCR sends the rotated page image over HTTP and copies the rows the user picks
 * into the text placement table.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using ClosedXML.Excel;
using System.Resources;

namespace PDFNET;

public partial class MainWindow : Window
{
    /// <summary>
    /// Chooses how the page scale is set. The two auto modes recompute it through UpdatePageScale,
    /// while Fixed leaves it to the scale text box.
    /// </summary>
    private enum ScaleMode
    {
        ShortSide,
        LongSide,
        Fixed
    }

    private void togglebutton_hideTreeView_Unchecked(object sender, RoutedEventArgs e)
    {
        // Folds the tree column to a 20-pixel strip, leaving room for the toggle button.
        TreeViewColumn.Width = new GridLength(20);
        if (TB_RotateTransform != null)
        {
            // The button text lies flat (0°) only while the toggle is checked and is rotated 90°
            // otherwise. ReCalcColumnWidth runs after the width change so the other columns take
            // up the freed space.
            TB_RotateTransform.Angle = togglebutton_hideTreeView.IsChecked == true ? 0 : 90;
            ReCalcColumnWidth();
        }
    }

    private void togglebutton_hideMenu_Checked(object sender, RoutedEventArgs e)
    {
        // The handler returns early while the text block is unassigned, which happens if the event
        // fires while the window's XAML is still loading.
        if (TBMenuText == null)
            return;
        TBMenuText.Text = "<<　メニュー";
        scrollviewer_menu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Expands the menu to 205 pixels and turns the scroll bar back on. The unchecked handler
        // reverses both steps.
        MenuColumn.Width = new GridLength(205);
        if (TBMenu_RotateTransform != null)
        {
            TBMenu_RotateTransform.Angle = togglebutton_hideMenu.IsChecked == true ? 0 : 90;
            ReCalcColumnWidth();
        }
    }

    private void togglebutton_hideMenu_Unchecked(object sender, RoutedEventArgs e)
    {
        if (TBMenuText == null)
            return;
        TBMenuText.Text = "メニュー　^^";
        scrollviewer_menu.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        // The collapsed menu hides its scroll bar so the 20-pixel strip shows only the rotated
        // label.
        MenuColumn.Width = new GridLength(20);
        if (TBMenu_RotateTransform != null)
        {
            TBMenu_RotateTransform.Angle = togglebutton_hideMenu.IsChecked == true ? 0 : 90;
            ReCalcColumnWidth();
        }
    }

    private async void button_2in1_Click(object sender, RoutedEventArgs e)
    {
        // Exactly two selected pages are required. They are passed to Run2in1 in the order they
        // were selected, as 1-based page numbers.
        if (viewModel.PageVM.SelectedPages.Count != 2)
        {
            MessageBox.Show("結合する２ページを選択した状態でボタンを押してください。");
            return;
        }

        string tmpPath = Path.Combine(Path.GetTempPath(), "before_2in1temp.pdf");
        // The current pages are first written to a temporary PDF, which is the input Run2in1 works
        // on.
        viewModel.savePagesToPDF(tmpPath);

        string outputPath = Path.Combine(Path.GetTempPath(), "after_2in1.pdf");


        int p1 = viewModel.PageVM.SelectedPages[0].PageNumber;
        int p2 = viewModel.PageVM.SelectedPages[1].PageNumber;

        if (await viewModel.Run2in1(tmpPath, p1, p2, outputPath))
        {
            // On success the two source pages are looked up by index (PageNumber − 1) and added to
            // the selection before ExecuteDeletePage runs. The temporary input is deleted only on
            // this path.
            viewModel.PageVM.SelectedPages.Add(viewModel.PageVM.PdfPages[p1 - 1]);
            viewModel.PageVM.SelectedPages.Add(viewModel.PageVM.PdfPages[p2 - 1]);

            ExecuteDeletePage();
            File.Delete(tmpPath);
        }

    }

    private async void button_gettext_Click(object sender, RoutedEventArgs e)
    {
        TB_DropChrs.IsChecked = false;

        // With nothing selected the method does nothing. Otherwise it reads text only for the
        // first selected page.
        if (viewModel.PageVM.SelectedPages.Count == 0) return;
        string workfile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "temp.pdf");
        viewModel.savePagesToPDF(workfile);

        string txt = "";

        int currentNo = 0;
        using (var doc = PdfiumViewer.PdfDocument.Load(workfile))
        {
            currentNo = viewModel.PageVM.SelectedPages[0].PageNumber;
            // Pdfium takes a zero-based index, so page number 3 is read as index 2.
            txt = doc.GetPdfText(currentNo - 1);
            Console.WriteLine(txt);
        }

        if (string.IsNullOrEmpty(txt))
        {
            // 結果取得用ファイルパスを指定
            string outputPath = Path.Combine(Path.GetTempPath(), "chars.txt");
            // RunGetText takes the 1-based page number and writes its result to chars.txt. The
            // file is read and then deleted only when the run reports success; otherwise the empty
            // text is shown as is.
            if (await viewModel.RunGetText(workfile, currentNo, outputPath))
            {
                txt = File.ReadAllText(outputPath);
                File.Delete(outputPath);
            }
        }


        Window window = new System.Windows.Window
        {
            Title = "テキスト情報",
            Width = 800,
            Height = 600
        };

        Grid grid = new Grid();
        window.Content = grid;

        // A plain, editable, word-wrapped text box shows the result in a modeless window. Because
        // Show does not block, the work file is deleted straight after the window opens.
        TextBox textBox = new TextBox
        {
            Text = txt,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"), // 等幅フォント指定
            FontSize = 14
        };

        grid.Children.Add(textBox);

        window.Show();

        File.Delete(workfile);
    }

    private void buttonSaveOption_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the dialog closes, so the encrypt menu is refreshed only after
        // any settings changes have been made.
        EncryptWindow encryptWindow = new EncryptWindow(viewModel.settingsList);
        encryptWindow.ShowDialog();

        refreshEncryptMenu();
    }


    /// <summary>
    /// Writes a DataTable to a workbook as a table starting at A1, with the column names as its
    /// header row.
    /// </summary>
    public static void DataTableToExcel(DataTable table, string path)
    {
        using (var wb = new XLWorkbook())
        {
            var ws = wb.Worksheets.Add("alltags");

            ws.Cell(1, 1).InsertTable(table, "Data", true);

            foreach (var cell in ws.RangeUsed().Cells())
            {
                // Every used cell, the header row included, gets the text format "@". This makes
                // Excel keep the values as entered rather than converting them, so leading zeros
                // survive, for example.
                cell.Style.NumberFormat.Format = "@";
            }

            ws.Columns().AdjustToContents();
            wb.SaveAs(path);
        }
    }

    private async void button_getTagtext_Click(object sender, RoutedEventArgs e)
    {
        TB_DropChrs.IsChecked = false;

        if (viewModel.PageVM.SelectedPages.Count == 0) return;

        string workfile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "temp.pdf");
        viewModel.savePagesToPDF(workfile);

        string outputPath = Path.Combine(Path.GetTempPath(), "chars.json");

        // The tag extractor writes a JSON list of pages, each holding Tag/Text items. Nothing is
        // shown if the run fails, and the work file is deleted only on success.
        if (await viewModel.RunGetTagText(workfile, outputPath))
        {
            File.Delete(workfile);

            string jsonString = File.ReadAllText(outputPath);

            List<PdfPageTextInfo> result;
            result = Newtonsoft.Json.JsonConvert.DeserializeObject<List<PdfPageTextInfo>>(jsonString);


            // 1. 全ページ共通の tag を収集（PDF タグ順を保持したいなら順序保存が必要）
            List<string> tagList = result
                .SelectMany(p => p.Items)
                .Select(i => i.Tag)
                .Where(t => t != null)
                .Distinct()
                .ToList();


            // 2. DataTable を作成
            DataTable table = new DataTable();

            // ページ番号列
            table.Columns.Add("Page", typeof(int));

            // Tag 列を追加
            foreach (var t in tagList)
            {
                // Each distinct non-null tag becomes a string column, so the table has one row per
                // page and one column per tag.
                table.Columns.Add(t, typeof(string));
            }

            // 3. ページごとの行を作成
            foreach (var page in result)
            {
                DataRow row = table.NewRow();
                row["Page"] = page.PageNumber;

                // このページの tag → text を入れる
                foreach (var item in page.Items)
                {
                    // Items without a tag are dropped. If a page repeats a tag, the later item's
                    // text overwrites the earlier one in that cell. Tags a page lacks stay DBNull
                    // and show as empty cells.
                    if (item.Tag != null)
                        row[item.Tag] = item.Text;
                }

                table.Rows.Add(row);
            }


            // 4. 別ウィンドウを生成
            Window window = new System.Windows.Window
            {
                Title = "タグ情報",
                Width = 800,
                Height = 600
            };

            Grid rootGrid = new Grid();
            // Row 0 sizes itself to the export button, and row 1 takes the rest of the window for
            // the grid.
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // ボタン
            rootGrid.RowDefinitions.Add(new RowDefinition());                              // DataGrid

            window.Content = rootGrid;

            // Export ボタン
            Button exportButton = new Button
            {
                Content = "Excel に出力",
                Margin = new Thickness(5)
            };

            // The handler captures the same table the grid shows, so each click exports whatever
            // the table holds at that moment. The file name is fixed, so each export replaces the
            // previous one.
            exportButton.Click += (s, args) =>
            {
                try
                {
                    string path = Path.Combine(Path.GetTempPath(), "tags_export.xlsx");

                    // 書き出し処理
                    using (var wb = new XLWorkbook())
                    {
                        var ws = wb.Worksheets.Add("Tags");

                        ws.Cell(1, 1).InsertTable(table, "Tags", true);

                        foreach (var cell in ws.RangeUsed().Cells())
                            cell.Style.NumberFormat.Format = "@";   // ← 文字列固定

                        ws.Columns().AdjustToContents();
                        wb.SaveAs(path);
                    }

                    // 開く
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Excel 出力中にエラーが発生しました:\n" + ex.Message);
                }
            };

            Grid.SetRow(exportButton, 0);
            rootGrid.Children.Add(exportButton);

            // DataGrid
            DataGrid dataGrid = new DataGrid
            {
                AutoGenerateColumns = true
            };

            Grid.SetRow(dataGrid, 1);
            rootGrid.Children.Add(dataGrid);

            // AutoGenerateColumns builds one grid column per DataTable column, binding through the
            // table's default view.
            dataGrid.ItemsSource = table.DefaultView;


            window.Show();

        }
    }

    private void togglebutton_hidePagerMenu_Checked(object sender, RoutedEventArgs e)
    {
        if (TBPagerMenuText == null)
            return;
        TBPagerMenuText.Text = "<<　ページビュー";
        // The page view panel opens to 200 pixels. The unchecked handler folds it back to a
        // 20-pixel strip with the label rotated.
        PagerColumn.Width = new GridLength(200);
        if (TBPagerMenu_RotateTransform != null)
        {
            TBPagerMenu_RotateTransform.Angle = togglebutton_hidePagerMenu.IsChecked == true ? 0 : 90;
            ReCalcColumnWidth();
        }
    }

    private void togglebutton_hidePagerMenu_Unchecked(object sender, RoutedEventArgs e)
    {
        if (TBPagerMenuText.Text == null)
            return;
        TBPagerMenuText.Text = "ページビュー　^^";
        PagerColumn.Width = new GridLength(20);
        if (TBPagerMenu_RotateTransform != null)
        {
            TBPagerMenu_RotateTransform.Angle = togglebutton_hidePagerMenu.IsChecked == true ? 0 : 90;
            ReCalcColumnWidth();
        }
    }

    private void Radio_AutoShort_Checked(object sender, RoutedEventArgs e)
    {
        // The auto modes disable manual entry and apply the new scale right away.
        textbox_scale.IsEnabled = false;
        currentScaleMode = ScaleMode.ShortSide;
        selectScale = UpdatePageScale();
    }

    private void Radio_AutoLong_Checked(object sender, RoutedEventArgs e)
    {
        textbox_scale.IsEnabled = false;
        currentScaleMode = ScaleMode.LongSide;
        selectScale = UpdatePageScale();
    }

    private void Radio_Fixed_Checked(object sender, RoutedEventArgs e)
    {
        // Fixed mode only enables the text box and does not recompute selectScale, so the previous
        // scale stays until the box's value is applied elsewhere.
        textbox_scale.IsEnabled = true;
        currentScaleMode = ScaleMode.Fixed;
    }


    private void Button_Click(object sender, RoutedEventArgs e)
    {

    }

    private async void Button_getTextAllPage_Click(object sender, RoutedEventArgs e)
    {
        TB_DropChrs.IsChecked = false;

        // Every page of the saved work file is read, each one preceded by a "--- Page n ---"
        // header.
        string workfile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "temp.pdf");
        viewModel.savePagesToPDF(workfile);

        string txt = "";
        bool hasText = false; // 見出し以外の文字が取れたか
        using (var doc = PdfiumViewer.PdfDocument.Load(workfile))
        {
            int pageCount = doc.PageCount;

            for (int i = 0; i < pageCount; i++)
            {
                txt += $"--- Page {i + 1} ---\r\n";
                string pageText = doc.GetPdfText(i);
                // hasText is OR-accumulated, so a single page with non-whitespace text is enough.
                // For example, three blank pages leave it false and trigger the fallback.
                hasText |= !string.IsNullOrWhiteSpace(pageText);
                txt += pageText;
            }
        }

        // The fallback runs only if every page is empty; the headers alone do not count as text.
        if (!hasText)
        {
            // The fallback discards the Pdfium text, headers included. It runs RunGetText once per
            // page in the view model's page list. A page whose run fails gets neither a header nor
            // text.
            txt = "";
            string outputPath = Path.Combine(Path.GetTempPath(), "chars.txt");
            for (int i = 0; i < viewModel.PageVM.PdfPages.Count; i++)
            {
                // gettext のページ番号は 1 から
                if (await viewModel.RunGetText(workfile, i + 1, outputPath))
                {
                    txt += $"--- Page {i + 1} ---\r\n";
                    string pageText = File.ReadAllText(outputPath);
                    hasText |= !string.IsNullOrWhiteSpace(pageText);
                    txt += pageText;
                    File.Delete(outputPath);
                }
            }
        }

        if (hasText)
        {

            Window window = new System.Windows.Window
            {
                Title = "テキスト情報",
                Width = 800,
                Height = 600
            };

            Grid grid = new Grid();
            window.Content = grid;

            TextBox textBox = new TextBox
            {
                Text = txt,
                AcceptsReturn = true,
                AcceptsTab = true,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), // 等幅フォント指定
                FontSize = 14
            };

            grid.Children.Add(textBox);

            window.Show();
        }
        else
        {
            MessageBox.Show("テキストが見つかりませんでした。");
        }

        // The work file is removed whether or not any text was found.
        File.Delete(workfile);
    }

    private void DrawSearchHighLight(int PageNumber)
    {
        // Hits are looked up under the current page number, and each rectangle is drawn on
        // canvasHighlight.
        if (HitsByPage.TryGetValue(viewModel.PageVM.CurrentPage.Value, out var hits))
        {
            foreach (var hit in hits)
            {
                double pdfHeightPt = viewModel.PageVM.PdfPages[viewModel.PageVM.CurrentPage.Value - 1].HeightPt;

                // Pixels per PDF point, taken from the displayed image height. For example, a
                // 1100-pixel image of a 792-point page gives about 1.389.
                double scale = imagePage.ActualHeight / pdfHeightPt;

                DrawHighlight(canvasHighlight, hit.Rect, scale, pdfHeightPt, hit);
            }
        }
    }
    /// <summary>
    /// Maps a word box from PdfPig's unrotated page space into the page's displayed orientation.
    /// Width and height are the unrotated page size. For 90°, with a height of 792 and a box of
    /// Left 100, Bottom 200, Right 150, Top 220, the result is (572, 100, 592, 150): x comes from
    /// height − Top and y from the old Left. Any rotation other than 90, 180 or 270 returns the box
    /// unchanged.
    /// </summary>
    private PdfRectangle RotateRect(
    PdfRectangle b,
    UglyToad.PdfPig.Content.PageRotationDegrees rotation,
    double width,
    double height)
    {
        switch (rotation.Value)
        {
            case 90:
                return new PdfRectangle(
                    height - b.Top,
                    b.Left,
                    height - b.Bottom,
                    b.Right
                );

            case 180:
                return new PdfRectangle(
                    width - b.Right,
                    height - b.Top,
                    width - b.Left,
                    height - b.Bottom
                );

            case 270:
                return new PdfRectangle(
                    b.Bottom,
                    width - b.Right,
                    b.Top,
                    width - b.Left
                );

            default:
                return b;
        }
    }
    /// <summary>
    /// Searches the view model's working PDF page by page. string.Contains here is ordinal and
    /// case-sensitive, unlike the ignore-case tree search in SearchAsync.
    /// </summary>
    private void Search(string keyword)
    {
        try
        {
            using (var document = PdfDocument.Open(viewModel.tempPdfPath_d))
            {
                for (int i = 1; i <= document.NumberOfPages; i++)
                {
                    var page = document.GetPage(i);
                    // Letters are grouped into words first, so a keyword that crosses a word
                    // boundary is not found.
                    var words = new NearestNeighbourWordExtractor().GetWords(page.Letters);

                    foreach (var w in words)
                    {
                        if (!w.Text.Contains(keyword))
                        {
                            continue;
                        }

                        var rectRot = RotateRect(
                            w.BoundingBox,
                            page.Rotation,
                            page.Width,
                            page.Height
                        );

                        // Each hit is tagged with FirstFileName. RebuildHitsByPage later uses that
                        // path to find these hits again.
                        var hit = new SearchHit
                        {
                            Type = HitType.PdfText,          // 種別
                            FilePath = viewModel.FirstFileName,
                            PageNumber = i,
                            Rect = rectRot,                   // 回転後 rect
                            Text = w.Text
                        };

                        AllHits.Add(hit);

                        // Page lists in HitsByPage are created on first use. Each hit is added to
                        // all three result stores so they stay in step.
                        if (!HitsByPage.ContainsKey(i))
                        {
                            HitsByPage[i] = new List<SearchHit>();
                        }

                        HitsByPage[i].Add(hit);

                        combobox_searchresult.Items.Add(hit);
                    }
                }

                if (viewModel.PageVM.CurrentPage != null)
                {
                    // Old highlights are cleared before the current page's hits are drawn, so
                    // repeated searches do not stack rectangles.
                    canvasHighlight.Children.Clear();
                    DrawSearchHighLight(viewModel.PageVM.CurrentPage.Value);
                }
            }
        }

        catch (Exception ex)
        {
            // 文書を開いていない（作業中の PDF が無い）ときは何も出さない
            if (File.Exists(viewModel.tempPdfPath_d))
                MessageBox.Show("検索に失敗しました:\n" + ex.Message);
        }

    }

    private void RebuildHitsByPage(string pdfPath)
    {
        HitsByPage.Clear();

        foreach (var hit in AllHits.Where(h =>
                     h.FilePath == pdfPath &&
                     h.Type == HitType.PdfText))
        {
            if (!HitsByPage.ContainsKey(hit.PageNumber))
                HitsByPage[hit.PageNumber] = new List<SearchHit>();

            HitsByPage[hit.PageNumber].Add(hit);
        }
    }

    private async void button_search_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling the previous source stops an earlier tree search. A new source is made for
        // this run before anything else happens.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();

        foreach (var rect in canvasOverlay.Children.OfType<System.Windows.Shapes.Rectangle>().ToList())
        {
            // Only overlay rectangles whose Tag is a SearchHit are removed. Other overlay shapes
            // stay. ToList copies the children first so the collection can be changed inside the
            // loop.
            if (rect.Tag is SearchHit)
                canvasOverlay.Children.Remove(rect);
        }

        combobox_searchresult.Items.Clear();
        AllHits.Clear();
        HitsByPage.Clear();

        _searchText = textbox_search.Text;

        // An empty keyword leaves everything cleared and searches nothing.
        if (string.IsNullOrEmpty(_searchText)) return;

        Search( _searchText);
        if (combobox_searchresult.Items.Count > 0)
        {
            combobox_searchresult.IsDropDownOpen = true;
        }

        // 追加検索（別階層）
        if (viewModel.IsLicensed)
        {
            //　検索結果に下層の項目に表示
            combobox_searchresult.Items.Add(new SearchHit
            {
                Type = HitType.Separator,
                Text = "────────── PDF外の検索結果 ──────────",
            });

            // The folder tree is flattened into a list up front, so the background search works on
            // a fixed set of file nodes.
            var files = viewModel.TreeVM.FolderTreeItems
                                .SelectMany(root => EnumerateFiles(root))
                                .ToList();

            var token = _cts.Token;
            // The Progress is created on the UI thread, so its callback runs there too and can
            // touch AllHits and the combo box. The captured token lets results that arrive after a
            // newer search started be dropped.
            var progress = new Progress<SearchHit>(hit =>
            {
                // 次の検索が始まった後に届いた古い検索の結果は捨てる
                if (token.IsCancellationRequested) return;
                AllHits.Add(hit);
                combobox_searchresult.Items.Add(hit);
            });

            // The tree search does not add hits to HitsByPage. The pages of another file get them
            // through RebuildHitsByPage once a hit from that file is picked.
            await SearchAsync(_searchText, files, progress, _cts.Token);
        }

    }

    /// <summary>
    /// Walks the tree depth-first, parent before children. Only nodes whose FullPath is an existing
    /// file are yielded, but every node's children are visited. A null root yields nothing.
    /// </summary>
    public IEnumerable<TreeItem> EnumerateFiles(TreeItem root)
    {

        if (root == null)
        {
            yield break;
        }
        if (File.Exists(root.FullPath))
        {
            yield return root;
        }
        foreach (var child in root.AllChildren)
        {
            foreach (var file in EnumerateFiles(child))
            {
                yield return file;
            }
        }
    }

    public async Task SearchAsync(
        string keyword,
        IEnumerable<TreeItem> files,
        IProgress<SearchHit> progress,
        CancellationToken token)
    {
        // The scan runs on a thread pool thread. Cancellation is checked only between files, so a
        // PDF already being read is finished first.
        await Task.Run(() =>
        {
            foreach (var file in files)
            {
                if (token.IsCancellationRequested) return;

                try
                {
                    // ファイル名
                    if (file.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    {
                        // A name match and text matches in the same file are reported as separate
                        // hits, one for the name and one per matching word.
                        progress.Report(new SearchHit
                        {
                            Type = HitType.FileName,
                            FilePath = file.FullPath,
                            Node = file,
                            Text = file.Name
                        });
                    }

                    // PDF本文
                    if (file.FullPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var pdf = PdfDocument.Open(file.FullPath))
                        {
                            foreach (var page in pdf.GetPages())
                            {
                                foreach (var word in page.GetWords().Where(w => w.Text.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                                {
                                    progress.Report(new SearchHit
                                    {
                                        Type = HitType.PdfText,
                                        FilePath = file.FullPath,
                                        Node = file,
                                        PageNumber = page.Number,
                                        Rect = word.BoundingBox,
                                        Text = word.Text + " (in " + file.Name + ")"
                                    });
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // 暗号化PDFなどは無視
                }
            }
        });
    }


    private void textbox_search_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is FrameworkElement fe)
        {
            // A click on an element whose data is a SearchHit jumps to its page. The event is
            // marked handled so it goes no further.
            if (fe.DataContext is SearchHit hit)
            {
                HandleSearchHitSelection(hit);
                e.Handled = true;
            }
        }
    }

    private void HandleSearchHitSelection(SearchHit hit)
    {
        // Page numbers in hits are 1-based, while SelectedPageIndex is zero-based.
        viewModel.PageVM.SelectedPageIndex = hit.PageNumber - 1;
    }

    private async void textbox_search_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = combobox_searchresult.SelectedItem;

        if (selected is SearchHit hit)
        {
            switch (hit.Type)
            {
                case HitType.PdfText:
                    // A text hit from another file first loads that file through the tree.
                    // HitsByPage is then rebuilt from AllHits so highlights match the newly loaded
                    // document.
                    if (viewModel.FirstFileName != hit.FilePath)
                    {
                        await usercontrol_treeview.SelectPath(hit.FilePath);

                        RebuildHitsByPage(hit.FilePath);
                    }

                    HandleSearchHitSelection(hit);
                    break;

                case HitType.FileName:
                    // A file-name hit only selects the file in the tree. No page is chosen.
                    await usercontrol_treeview.SelectPath(hit.FilePath);
                    break;

                default:
                    // セパレーターなどは何もしない
                    break;
            }
        }
    }


    private void combobox_searchresult_DropDownOpened(object sender, EventArgs e)
    {
        // 1. テンプレート要素から Popup を名前指定で取得
        if (combobox_searchresult.Template.FindName("PART_Popup", combobox_searchresult) is Popup popup)
        {
            // 2. アイテムの文字数から最適な幅を計算
            const double MinPopupWidth = 115;
            const double MaxPopupWidth = 300;
            int maxCharCount = 0;

            foreach (var item in combobox_searchresult.Items)
            {
                // Width is estimated at 11 pixels per character of the longest item string. For
                // example, 20 characters gives 220, 40 characters gives 440 and is clamped to 300,
                // and 5 characters gives 55 and is raised to 115.
                string text = item?.ToString() ?? "";
                if (text.Length > maxCharCount)
                    maxCharCount = text.Length;
            }

            double dynamicWidth = maxCharCount * 11.0;
            double targetWidth = Math.Clamp(dynamicWidth, MinPopupWidth, MaxPopupWidth);


            // 3. Popup内部の幅調整
            if (popup.Child is FrameworkElement child)
            {
                child.Width = targetWidth;

                // Popup自体の位置を「拡大分」だけ左にずらす
                // (コントロールの端っこに合わせた上で、拡大分を補正)
                popup.HorizontalOffset = combobox_searchresult.ActualWidth - targetWidth;
            }
        }
    }

    private void btnStamp_Checked(object sender, RoutedEventArgs e)
    {

    }

    private async void button_ocr_Click(object sender, RoutedEventArgs e)
    {
        TB_DropChrs.IsChecked = false;

        string id = "";

        if (File.Exists(Config.pclicense_path))
        {
            // The ID is the first line of the license file, or empty when the file is missing or
            // has no lines.
            using (StreamReader sr = new StreamReader(Config.pclicense_path, true))
            {
                string tempLine;
                while ((tempLine = sr.ReadLine()) != null)
                {
                    id = tempLine;
                    break;
                }
            }
        }

        // Pattern matching covers a null SelectedPage, a null PageImage and a non-bitmap image.
        if (viewModel.PageVM.SelectedPage?.PageImage is not BitmapSource source)
        {
            MessageBox.Show("ページが選択されていないか、画像が取得できません");
            return;
        }

        // 回転を考慮して保存
        int angle = viewModel.PageVM.SelectedPage.Rotation;
        // The image is rotated to the page's display rotation before it is encoded, so the service
        // sees the page as the user does.
        byte[] imageBytes = EncodeRotatedPng(source, angle);

        // PCのマシン名を取得
        string machineName = Environment.MachineName;

        using var client = new HttpClient();

        using var form = new MultipartFormDataContent();

        // The multipart form carries the ID, the machine name and the PNG, named page{n}.png after
        // the selected page number.
        form.Add(new StringContent(id), "id");

        form.Add(new StringContent(machineName), "pcname");

        form.Add(new ByteArrayContent(imageBytes), "file", "page" + (viewModel.PageVM.SelectedPage.PageNumber).ToString() + ".png");

        string json;
        try
        {
            var response = await client.PostAsync(
            "https://ocr-service.example/ocr.php", form);

            // The response body is read whatever the HTTP status. Only connection failures and
            // timeouts (TaskCanceledException) are caught here.
            json = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
        {
            // サーバーに届かない・ネットワークが無い・時間切れ
            MessageBox.Show("OCR サーバーに接続できませんでした。\n\n" + ex.Message,
                    "OCR エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // A failure is detected by the exact text "success":false with no spaces. JSON formatted
        // in any other way passes this check.
        if (json.Contains("\"success\":false"))
        {
            MessageBox.Show("OCR サーバーでエラーが発生しました。\n\n" + json,
                    "OCR エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            return; // 不正な JSON は保存しない
        }

        // 一時フォルダに保存
        string tempPath = Path.GetTempPath();
        // A timestamp to the second keeps each saved OCR result under its own name in the temp
        // folder.
        string fileName = $"ocr_{Path.GetFileNameWithoutExtension(viewModel.FirstFileName)}_" +
                          $"{DateTime.Now:yyyyMMdd_HHmmss}.json";

        string filePath = Path.Combine(tempPath, fileName);
        File.WriteAllText(filePath, json);

        RUNOCR(json, viewModel.PageVM.SelectedPage.Rotation);
    }

    // OCR 結果を選択ウィンドウで確認し、選んだ単位（全文・行・単語）の行を現在ページのテキスト配置に加える
    private void RUNOCR(string json, int rotation)
    {
        var dlg = new ocrSelectWindow(json, viewModel.PageVM.SelectedPage, viewModel.IsLicensed, rotation) { Owner = this };
        // Nothing is added if the dialog is cancelled or no mode is chosen. The default branch
        // below maps Word, and any other mode, to the word table.
        if (dlg.ShowDialog() != true || dlg.SelectedMode == ocrSelectWindow.OcrMode.None) return;

        var table = dlg.SelectedMode switch
        {
            ocrSelectWindow.OcrMode.Content => dlg.dataTableContent,
            ocrSelectWindow.OcrMode.Lines => dlg.dataTableLine,
            _ => dlg.dataTableWord
        };
        var placement = viewModel.dataSet1.DataTableTextPlacement;
        foreach (DataSet1.DataTableTextPlacementRow row in table.Rows)
        {
            var newRow = placement.NewDataTableTextPlacementRow();
            // ItemArray copies values by column position, so the dialog tables must have the
            // placement table's column layout. Each row is cast to the typed placement row as it
            // is read.
            newRow.ItemArray = row.ItemArray;
            // OCR の ID は実行ごとに同じ番号から振られるので、既にある ID は一意にする（hidetext は残す）
            if (placement.Any(r => r.ID == newRow.ID)) newRow.ID += "_" + Guid.NewGuid().ToString("N");
            // All copied rows are moved to the current page and the document is marked edited
            // before the stamps are redrawn.
            newRow.Page = (short)viewModel.PageVM.CurrentPage.Value;
            placement.AddDataTableTextPlacementRow(newRow);
        }
        viewModel.bEdited = true;
        RedrawStampsForCurrentPage();
    }

    public static byte[] EncodeRotatedPng(BitmapSource source, int angle)
    {
        // Brings any angle into 0–359. For example, −90 becomes 270 and 450 becomes 90.
        angle = ((angle % 360) + 360) % 360; // 0,90,180,270正規化
        var rotated = RotateBitmap(source, angle);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rotated));

        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    public static BitmapSource RotateBitmap(BitmapSource src, int angle)
    {
        angle = ((angle % 360) + 360) % 360;

        // With no rotation the same source object is returned, not a copy.
        if (angle == 0)
            return src;

        var rt = new RotateTransform(angle);
        var bmp = new TransformedBitmap(src, rt);
        // Freezing makes the transformed bitmap read-only, which lets it be used from other
        // threads.
        bmp.Freeze();
        return bmp;
    }

    int NormalizeAngle(double angle)
    {
        // Rounds to the nearest multiple of 90, then wraps. For example, 100 becomes 90, −80
        // becomes 270 and 370 becomes 0. Math.Round sends midpoints to the even multiple, so 45
        // gives 0 and 135 gives 180.
        return (((int)Math.Round(angle / 90.0) * 90) + 360) % 360;
    }

}
