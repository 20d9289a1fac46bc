/*
 * Dialog that previews one page's OCR result three ways, as words, lines and content blocks, each
 * drawn as half-transparent red boxes over the page image beside its text. The user picks one of
 * these or none. The constructor seeds orientation and text direction from the JSON into
 * OcrSettingsViewModel, the DataContext, then builds the previews, and the rotate button adds 90
 * degrees and rebuilds them. The loaded tables stay in public fields and the choice in
 * SelectedMode, which OkButton_Click sets before closing with DialogResult true.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PDFNET;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PDFNET
{
    public partial class ocrSelectWindow : Window
    {
        public bool IsLicensed = false;
        /// <summary>
        /// None is assigned for RbNone, and the caller then skips placement; an unchecked choice
        /// yields Words.
        /// </summary>
        public enum OcrMode { Content, Lines, Words, None }
        /// <summary>
        /// Set only by OkButton_Click; it keeps its default, Content, when the dialog is closed
        /// another way.
        /// </summary>
        public OcrMode SelectedMode { get; private set; }

        OcrSettingsViewModel ocrSettingsViewModel;
        /// <summary>
        /// Rotation requested by the user in degrees; it grows by 90 per click without wrapping,
        /// e.g. 0, 90, 180, 270, 360.
        /// </summary>
        int RotateByUser = 0;

        // =========================
        // キャンバス描画（OCR結果）
        // =========================
        private void makePreview(string json, PageInfo pageinfo)
        {
            OcrService ocrService = new OcrService();
            string wordTexts = "";
            bool isPortrait = true;
            bool isHorizontal = true;
            if (ocrSettingsViewModel.IsPaperLandscape)
            {
                isPortrait = false;
            }
            if (ocrSettingsViewModel.IsVerticalText)
            {
                isHorizontal = false;
            }
            // Words and lines are loaded with orientation, direction and user rotation, while
            // content takes the page alone; each table replaces the previous field.
            dataTableWord = ocrService.LoadOcrJson_Words(json, pageinfo, isPortrait, isHorizontal, RotateByUser);
            foreach (DataSet1.DataTableTextPlacementRow dataRow in dataTableWord.Rows)
            {
                wordTexts += dataRow["Text"].ToString() + "\r\n";
            }

            WordsText.Text = wordTexts;
            DrawCanvas(WordsCanvas, dataTableWord, pageinfo, isPortrait);
            string lineTexts = "";

            dataTableLine = ocrService.LoadOcrJson_LINE(json, pageinfo, isPortrait, isHorizontal, RotateByUser);
            foreach (DataSet1.DataTableTextPlacementRow dataRow in dataTableLine.Rows)
            {
                lineTexts += dataRow["Text"].ToString() + "\r\n";
            }
            LinesText.Text = lineTexts;
            DrawCanvas(LinesCanvas, dataTableLine, pageinfo, isPortrait);

            BuildExtractRate(dataTableWord, dataTableLine);

            // The ratio of line rows to word rows is shown through the view model's bound label.
            ocrSettingsViewModel.ExtractRateLines = BuildExtractRate(dataTableWord, dataTableLine);

            string contentTexts = "";
            dataTableContent = ocrService.LoadOcrJson_CONTENT(json, pageinfo);
            foreach (DataSet1.DataTableTextPlacementRow dataRow in dataTableContent.Rows)
            {
                contentTexts += dataRow["Text"].ToString() + "\r\n";
            }

            ContentText.Text = contentTexts;
            DrawCanvas(ContentCanvas, dataTableContent, pageinfo, isPortrait);
        }


        private string BuildExtractRate(DataTable words, DataTable lines)
        {
            int wordCount = words.Rows.Count;
            int lineCount = lines.Rows.Count;

            // With no words the fixed zero text is returned, which also avoids dividing by zero.
            if (wordCount == 0)
                return "抽出率：0%";

            // E.g. 40 lines over 50 words gives 80, printed with no decimals.
            double rate = (double)lineCount / wordCount * 100.0;

            return $"有効性：{rate:F0}%";
        }

        public static BitmapSource RotateBitmap(BitmapSource src, int angle)
        {
            // TransformedBitmap accepts only right-angle rotations, so angle should be a multiple
            // of 90.
            var rotate = new RotateTransform(angle);
            return new TransformedBitmap(src, rotate);
        }
        public DataSet1.DataTableTextPlacementDataTable dataTableWord = new DataSet1.DataTableTextPlacementDataTable();
        public DataSet1.DataTableTextPlacementDataTable dataTableLine = new DataSet1.DataTableTextPlacementDataTable();
        public DataSet1.DataTableTextPlacementDataTable dataTableContent = new DataSet1.DataTableTextPlacementDataTable();

        private void DrawCanvas(Canvas canvas, DataSet1.DataTableTextPlacementDataTable datatable, PageInfo pageInfo, bool isPortrait)
        {
            // Scales the page so its longer side spans the canvas, e.g. a 600×800 page on a
            // 400×400 canvas gives 300×400.
            double longerSide = Math.Max(pageInfo.PageImage.Width, pageInfo.PageImage.Height); // PdfImageRatio値
            System.Windows.Controls.Image imageControl = new System.Windows.Controls.Image
            {
                Source = pageInfo.PageImage,
                Width = canvas.Width * pageInfo.PageImage.Width / longerSide,
                Height = canvas.Height * pageInfo.PageImage.Height / longerSide
            };

            double wdth = imageControl.Width;
            double hgt = imageControl.Height;

            // The box area is forced to the chosen orientation, with portrait putting the longer
            // side vertical and landscape horizontal. E.g. 300×400 stays 300 wide and 400 high in
            // portrait, and becomes 400 wide and 300 high in landscape.
            if (isPortrait)
            {
                hgt = Math.Max(imageControl.Height, imageControl.Width);
                wdth = Math.Min(imageControl.Height, imageControl.Width);
            }
            else
            {
                wdth = Math.Max(imageControl.Height, imageControl.Width);
                hgt = Math.Min(imageControl.Height, imageControl.Width);
            }

            canvas.Children.Clear();

            // 親キャンバスの中に、画像コントロール配置(テキスト含む）（回転できるように）
            var innerCanvas = new Canvas
            {
                Width = imageControl.Width,
                Height = imageControl.Height,
                Background = Brushes.Transparent,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };

            // テキスト位置決めのキャンバス作成
            var textCanvas = new Canvas
            {
                Width = wdth,
                Height = hgt,
                Background = Brushes.Transparent
            };


            // 二つのキャンバスを、大きなキャンバスCanvasに追加　
            canvas.Children.Add(innerCanvas);
            // The box canvas is added after the image canvas, so the boxes render on top.
            canvas.Children.Add(textCanvas);

            Canvas.SetLeft(imageControl, 0);
            Canvas.SetTop(imageControl, 0);

            // テキスト部分のキャンバス作成
            var textCanvas2 = new Canvas
            {
                Width = canvas.Width,
                Height = canvas.Height,
                Background = Brushes.Transparent,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };


            foreach (DataSet1.DataTableTextPlacementRow row in datatable.Rows)
            {
                short rotation = row.Rotation; // 0,90,180,270
                double boxW = row.Width;
                double boxH = row.Height;
                float boxLeft = row.Left;
                float boxTop = row.Top;

                // When Rotation is not a multiple of 180, such as 90 or 270, width and height swap
                // and (left, top) becomes (top, 1 − left), e.g. (0.2, 0.3) goes to (0.3, 0.8).
                if ((rotation % 180) != 0)
                {
                    (boxH, boxW) = (boxW, boxH);
                    (boxLeft, boxTop) = (boxTop, 1 - boxLeft);
                }

                var rect = new Rectangle
                {
                    Width = wdth * boxW,
                    Height = hgt * boxH,
                    Stroke = new SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 255,0, 0)),
                    StrokeThickness = 1
                };

                // Left and Top are read as the box centre in page fractions, e.g. a centre of 0.5
                // and a width of 0.2 on a 300-wide area put the edge at 300 × 0.4 = 120.
                Canvas.SetLeft(rect, (wdth * (boxLeft - boxW / 2)));
                Canvas.SetTop(rect, (hgt * (boxTop - boxH / 2)));
                textCanvas.Children.Add(rect);
            }

            // 統合キャンバスを配置
            Canvas.SetLeft(textCanvas2, 0);
            Canvas.SetTop(textCanvas2, 0);

            textCanvas.Children.Add(textCanvas2);


            // 回転対象の画像の回転
            var rotated = RotateBitmap(pageInfo.PageImage as BitmapSource, RotateByUser);
            imageControl = new System.Windows.Controls.Image
            {
                Source = rotated,
                Width = canvas.Width * rotated.Width / longerSide,
                Height = canvas.Height * rotated.Height / longerSide
            };

            Canvas.SetLeft(imageControl, 0);
            Canvas.SetTop(imageControl, 0);

            innerCanvas.Children.Add(imageControl);
        }

        public ocrSelectWindow(string json, PageInfo pageinfo, bool isLicensed, int angle)
        {
            InitializeComponent();

            // ViewModel を作る
            ocrSettingsViewModel = new OcrSettingsViewModel();

            // DataContext にセット
            this.DataContext = ocrSettingsViewModel;

            EditedJson = json;
            _pageinfo = pageinfo;
            IsLicensed = isLicensed;

            // OCR → ViewModel に値セット
            ocrSettingsViewModel.SetPaperOrientationFromOcr(json);
            ocrSettingsViewModel.SetReadingFlowFromOcr(json, pageinfo);
            RotateByUser = angle;
            makePreview(json, pageinfo);
        }


        public string EditedJson = "";

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Checked in the order Content, Lines, None; anything else, including no selection,
            // counts as Words.
            if (RbContent.IsChecked == true)
            {
                SelectedMode = OcrMode.Content;
            }
            else
            if (RbLines.IsChecked == true)
            {
                SelectedMode = OcrMode.Lines;
            }
            else if (RbNone.IsChecked == true)
            {
                SelectedMode = OcrMode.None;
            }
            else
            {
                SelectedMode = OcrMode.Words;
            }
            DialogResult = true;
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Parsing throws for text that is not a JSON object, before the angle changes.
            var jo = JObject.Parse(EditedJson); // 編集されたJSON取得

            RotateByUser = RotateByUser + 90;
            makePreview(EditedJson, _pageinfo);
        }
        /// <summary>
        /// Each row click handler checks the matching radio button, so clicking a row selects that
        /// option.
        /// </summary>
        private void ContentRow_Click(object sender, MouseButtonEventArgs e)
        {
            RbContent.IsChecked = true;
        }

        private void LinesRow_Click(object sender, MouseButtonEventArgs e)
        {
            RbLines.IsChecked = true;
        }

        private void WordsRow_Click(object sender, MouseButtonEventArgs e)
        {
            RbWords.IsChecked = true;
        }

        private PageInfo _pageinfo = new PageInfo();

        private void NoneRow_Click(object sender, MouseButtonEventArgs e)
        {
            RbNone.IsChecked = true;
        }
        /// <summary>
        /// Rounds to the nearest quarter turn and maps into 0–359, e.g. -90 gives 270, 180 stays
        /// 180 and 450 gives 90.
        /// </summary>
        private int NormalizeAngle(double angle)
        {
            // -90, 90, 180, -180 を全部正しく扱えるように
            return ((int)Math.Round(angle / 90.0) * 90 + 360) % 360;
        }

    }
}
