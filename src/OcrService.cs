/*
 * Turns an Azure Document Intelligence analyze-result JSON into rows of a text-placement
 * DataTable, either by grouping words into lines, by the service's own lines, or as one block of
 * whole content. Each row holds the text, a font size snapped to a common size, and a box given as
 * fractions of the page image. Positions come from OCR polygons in image pixels. They are divided
 * by the image's short or long side according to the caller's portrait flag, and boxes taller than
 * wide are treated as vertical text turned 90 degrees. OcrGeometryUtil holds the polygon math, and
 * the Detect methods read only the first page.
 */
using Newtonsoft.Json.Linq;
using PDFNET.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace PDFNET
{
    /// <summary>
    /// OCRサービスクラス（Azure Document Intelligence の解析結果JSONを利用）
    /// </summary>
    public class OcrService
    {
        /// <summary>
        /// Angle classes used by the polygon helpers; GetOrientationFromPolygon returns
        /// RotatedRight for an edge pointing down the image and UpsideDown outside -135..135.
        /// </summary>
        public enum TextOrientation
        {
            Upright,       // 0度（横書き）
            UpsideDown,    // 180度（上下反転）
            RotatedLeft,   // 左90度（縦書き：下→上）
            RotatedRight   // 右90度（縦書き：上→下）
        }

        /// <summary>
        /// Polygon helpers for Document Intelligence quadrilaterals given as eight numbers, x and y
        /// for four corners; every method reads indices 0 to 7, so a shorter array throws.
        /// </summary>
        public static class OcrGeometryUtil
        {
            /// <summary>
            /// Undoes the page angle, then classifies the direction of the first edge, corner 0 to
            /// corner 1, measured with y pointing down; e.g. p0 (100,100) and p1 (0,100) give 180
            /// and UpsideDown, and an edge at exactly 45 stays Upright.
            /// </summary>
            public static TextOrientation GetOrientationFromPolygon(
       IReadOnlyList<double> polygon,
       double pageAngle,
       int sourceWidthPx,
       int sourceHeightPx)
            {
                var points = RotatePolygon(polygon, -pageAngle, sourceWidthPx, sourceHeightPx);

                var p0 = (points[0], points[1]);
                var p1 = (points[2], points[3]);

                var dx = p1.Item1 - p0.Item1;
                double angle = NormalizeAngle180(Math.Atan2(p1.Item2 - p0.Item2, dx) * 180d / Math.PI);

                // A result of 90 (edge pointing down the image) falls into the second band and
                // returns RotatedRight, the vertical class turned clockwise.
                if (angle > -45 && angle <= 45)
                    return TextOrientation.Upright;  // 横書き
                else if (angle > 45 && angle <= 135)
                    return TextOrientation.RotatedRight;  // 縦書き右90°
                else if (angle <= -45 && angle > -135)
                    return TextOrientation.RotatedLeft;  // 縦書き左90°
                else
                    return TextOrientation.UpsideDown;  // 上下逆    
            }

            /// <summary>
            /// Maps any angle into (-180, 180]; e.g. 270 becomes -90 and -180 becomes 180.
            /// </summary>
            private static double NormalizeAngle180(double angleDeg)
            {
                while (angleDeg <= -180)
                    angleDeg += 360;
                while (angleDeg > 180)
                    angleDeg -= 360;
                return angleDeg;
            }

            /// <summary>
            /// Uses the same first-edge angle as GetOrientationFromPolygon but folds it to 0..180
            /// with Math.Abs, so edges pointing up or down both count; with the default threshold
            /// the edge is vertical only for 45 &lt; angle &lt; 135, e.g. -90 folds to 90 and gives
            /// true.
            /// </summary>
            public static bool IsVerticalWriting(
           IReadOnlyList<double> polygon,
           double pageAngle,
           int sourceWidthPx,
           int sourceHeightPx,
           double thresholdDeg = 45.0)
            {
                var points = RotatePolygon(polygon, -pageAngle, sourceWidthPx, sourceHeightPx);

                var p0 = (points[0], points[1]);
                var p1 = (points[2], points[3]);

                var dx = p1.Item1 - p0.Item1;
                double angle = Math.Abs(NormalizeAngle180(Math.Atan2(p1.Item2 - p0.Item2, dx) * 180.0 / Math.PI));

                return angle > thresholdDeg && angle < (180 - thresholdDeg);
            }

            /// <summary>
            /// Takes the shortest side of the un-rotated quadrilateral as glyph height and converts
            /// pixels to points through the page width: pageWidthPt*25.4/72 is the width in
            /// millimetres, divided by image pixels, then times 72/25.4 back to points, so the net
            /// factor is pageWidthPt/imgWidthPx times 0.8; e.g. 595 pt over 1240 px with a 50 px
            /// side gives about 19.2 pt.
            /// </summary>
            public static double EstimateFontSizePt(
    double[] polygon,
    double pageAngle,
    double pageWidthPt,
    double pageHeightPt,
    int imgWidthPx,
    int imgHeightPx)
            {
                var points = RotatePolygon(polygon, -pageAngle, imgWidthPx, imgHeightPx);

                var p0 = (points[0], points[1]);
                var p1 = (points[2], points[3]);
                var p2 = (points[4], points[5]);
                var p3 = (points[6], points[7]);

                double lenLeft = Distance(p0, p1);
                double lenTop = Distance(p1, p2);
                double lenRight = Distance(p2, p3);
                double lenBottom = Distance(p3, p0);

                // Taking the minimum of all four sides measures across the line whichever way it
                // runs, so vertical lines are measured by their width.
                double minLen = new[] { lenLeft, lenTop, lenRight, lenBottom }.Min(); // 最小=高さ方向

                double scaleToPt = (pageWidthPt * 25.4 / 72.0) / imgWidthPx;

                double fontSizePt = minLen * scaleToPt * (72.0 / 25.4) * 0.8;
                return fontSizePt;
            }

            /// <summary>
            /// Rotates the four corners by angleDeg about the image centre with the standard
            /// rotation matrix; since image y grows downward, a positive angle turns points
            /// clockwise on screen. Always returns a new eight-element array and ignores input
            /// values past index 7.
            /// </summary>
            public static IReadOnlyList<double> RotatePolygon(
                IReadOnlyList<double> polygon,
                double angleDeg,
                int sourceWidthPx,
                int sourceHeightPx)
            {
                double radian = angleDeg * Math.PI / 180.0;
                double cx = sourceWidthPx / 2.0;
                double cy = sourceHeightPx / 2.0;

                double[] result = new double[8];
                for (int i = 0; i < 4; i++)
                {
                    double x = polygon[i * 2];
                    double y = polygon[i * 2 + 1];

                    // シフト → 回転 → 戻す
                    double dx = x - cx;
                    double dy = y - cy;

                    double rx = dx * Math.Cos(radian) - dy * Math.Sin(radian);
                    double ry = dx * Math.Sin(radian) + dy * Math.Cos(radian);

                    result[i * 2] = rx + cx;
                    result[i * 2 + 1] = ry + cy;
                }
                return result;
            }

            private static double Distance((double X, double Y) a, (double X, double Y) b)
            {
                double dx = a.X - b.X;
                double dy = a.Y - b.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }

        }

        /// <summary>
        /// Snaps an angle to the nearest multiple of 90 within 0..270: e.g. -88 gives round(-0.98)
        /// = -1, then -90 + 360 = 270; 359 gives 4*90 + 360 = 720 % 360 = 0. Math.Round sends
        /// halves to the even integer, so 45 gives 0 while 135 gives 180. Inputs of -405 and above
        /// give a non-negative result.
        /// </summary>
        int NormalizeAngle(double angle)
        {
            return ((int)Math.Round(angle / 90.0) * 90 + 360) % 360;
        }

        /// <summary>
        /// Decides writing direction from reading order: words sorted by SpanOffset are walked
        /// pairwise, and their absolute X and Y steps are summed; more vertical travel than
        /// horizontal means vertical text. E.g. words at (100,50), (100,80), (100,110) give dy 60
        /// and dx 0, so the result is vertical. With zero or one word both totals are 0, and the
        /// flow result is false before the angle flip.
        /// </summary>
        bool DetectVerticalByFlow(List<WordInfo> words, int angle)
        {
            var sorted = words.OrderBy(w => w.SpanOffset).ToList();

            double dxTotal = 0;
            double dyTotal = 0;

            for (int i = 1; i < sorted.Count; i++)
            {
                var prev = sorted[i - 1];
                var curr = sorted[i];

                double dx = curr.X - prev.X;
                double dy = curr.Y - prev.Y;

                dxTotal += Math.Abs(dx);
                dyTotal += Math.Abs(dy);
            }

            bool isVertical = dyTotal > dxTotal;

            // page.angle により補正
            if (angle == 90 || angle == 270) isVertical = !isVertical;

            return isVertical;
        }


        /// <summary>
        /// Rounds to the closest entry of a fixed list of common point sizes, after anything under
        /// 9 is raised to 8. OrderBy is stable, so on a tie the earlier, smaller entry wins: 13
        /// gives 12. Values above 288 give 288, and 19.19 gives 20.
        /// </summary>
        double SnapFontSize(double fontSize)
        {
            var standard = new double[] { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72, 96, 144, 192, 288 };
            if (fontSize < 9) { fontSize = 8; }
            return standard.OrderBy(fs => Math.Abs(fs - fontSize)).First();
        }


        /// <summary>
        /// OCR結果（Azure Document Intelligence）から DataTableで、単語単位の位置情報「WORD」を取得
        /// </summary>
        public DataSet1.DataTableTextPlacementDataTable LoadOcrJson_Words(string json ,
            PageInfo pageInfo, bool isPortrait, bool isHorizontal, int rotateByUser)
        {
            // Collects the words of every page, then walks the content string line by line with a
            // running UTF-16 offset; a word whose SpanOffset equals the offset at a grapheme start
            // joins the current line, and each line with at least one such word becomes one row.
            var table = new DataSet1.DataTableTextPlacementDataTable();
            double SourceWidth = pageInfo.PageImage.Width;
            double SourceHeight = pageInfo.PageImage.Height;

            var root = JObject.Parse(json);
            // Missing content yields an empty string and so a single empty line with no rows.
            var content = root["analyzeResult"]?["content"]?.ToString() ?? "";
            var lines = content.Split('\n');

            var pages = root["analyzeResult"]?["pages"];
            // The first page's snapped angle is used for every line on every page.
            int angle = NormalizeAngle((double)pages[0]["angle"]);
            var words = new List<WordInfo>();

            foreach (var page in pages)
            {
                int pageNum = (int)page["pageNumber"];
                var tokens = page["words"];
                if (tokens != null)
                {
                    foreach (var token in tokens)
                    {
                        var word = new WordInfo(token);
                        word.PageNumber = pageNum;
                        words.Add(word);
                    }
                }
            }

            // SpanOffset → WordInfo 辞書化
            var wordMap = words.ToDictionary(w => w.SpanOffset);
            // 文書全体を1行ずつ順に処理 行単位で一貫性のあるデータ処理を行う
            int globalOffset = 0;
            foreach (var line in lines)
            {
                var lineWords = new List<WordInfo>();
                // Starts at page 1 and ends as the page of the last matched word on the line.
                int currentPage = 1;

                // 行の始まりから何文字分ずつ進むかを追跡
                var enumerator = StringInfo.GetTextElementEnumerator(line);
                while (enumerator.MoveNext())
                {
                    string grapheme = enumerator.GetTextElement(); // サロゲート対応で1文字ごと
                    if (wordMap.TryGetValue(globalOffset, out var w))
                    {
                        lineWords.Add(w);
                        currentPage = w.PageNumber;
                    }
                    globalOffset += grapheme.Length; // 実際に進むUTF-16単位数（通常1、絵文字などは2）
                } globalOffset += 1; // 改行文字（"\n"）分

                // A line with no matched word is skipped, but the offset has already advanced past
                // it, so later lines stay aligned with the content.
                if (!lineWords.Any()) continue;
                var lineInfo = new LineInfo(lineWords);

            // OCR結果のピクセル位置（左上原点）を0.0～1.0の割合に変換
            double left = lineInfo.CenterX / SourceWidth;
            double top = lineInfo.CenterY / SourceHeight;
            double width = lineInfo.Width / SourceWidth;
            double height = lineInfo.Height / SourceHeight;

            // 縦長・横長に応じて短辺・長辺で割合に変換
            double minLen = Math.Min(SourceWidth, SourceHeight);
            double maxLen = Math.Max(SourceWidth, SourceHeight);

        // Either branch replaces the plain width and height ratios: portrait divides x by the
        // short side and y by the long side, landscape the reverse. Left and Top hold the line's
        // centre, not a corner.
        if (isPortrait)
            {
                left = lineInfo.CenterX / minLen;
                top = lineInfo.CenterY / maxLen;
                width = lineInfo.Width / minLen;
                height = lineInfo.Height / maxLen;
            }
            else
            {
                left = lineInfo.CenterX / maxLen;
                top = lineInfo.CenterY / minLen;
                width = lineInfo.Width / maxLen;
                height = lineInfo.Height / minLen;
            }

            // When Height exceeds Width, the short side is the width, so the line is taken as
            // vertical text and turned 90 degrees. Its centre is then mapped by top = left and
            // left = 1 - top; e.g. left 0.2 and top 0.3 become top 0.2 and left 0.7, with width
            // and height swapped. Equal sides keep the line horizontal.
            double glyphHeight = Math.Min(lineInfo.Width, lineInfo.Height);
            int verticalRotation = 0;
            if (glyphHeight != lineInfo.Height)
            {
                verticalRotation = 90;
               // swap
               double tempTop = top;
               top = left;
               left = 1.0 - tempTop;

               double tempHeight = height;
               height = width;
               width = tempHeight;
            }

            // 最終回転角（ページ回転＋ユーザー回転＋補正）
            var totalAngle = (angle + rotateByUser + verticalRotation) % 360;

            // 平均ポイントサイズを推定
            var avgFontSize = lineInfo.Words.Average(w => OcrGeometryUtil.EstimateFontSizePt(
                w.Polygon,
                totalAngle,
                pageInfo.WidthPt,
                pageInfo.HeightPt,
                (int)SourceWidth,
                (int)SourceHeight));

            // 標準サイズに最も近い値に丸める
            avgFontSize = SnapFontSize(avgFontSize);

            int colorARGB = 0;
            int style = 0;
            string baseName = "hidetext_ocr_";
            string fieldName = baseName;
            int count = 1;
            // Picks the first free field name: the first row gets the bare base name, and later
            // rows get hidetext_ocr__1, hidetext_ocr__2 and so on, with a double underscore
            // because the base already ends in one. Each row rescans all earlier rows.
            while (table.AsEnumerable().Any(r => r.Field<string>("FieldName") == fieldName))
            {
                fieldName = $"{baseName}_{count}";
                count++;
            }

            var row = table.NewRow();
            row["Font"] = "Meiryo";
            row["Size"] = avgFontSize;  // 単語単位から推定した文字サイズ
            row["ColorARGB"] = colorARGB;
            row["Text"] = lineInfo.Text;
            row["Top"] = top;
            row["Left"] = left;
            row["Style"] = style;
            row["Page"] = currentPage;
            row["URL"] = null;
            row["ID"] = fieldName;
            row["Width"] = width;
            row["Height"] = height;
            row["Rotation"] = (rotateByUser + verticalRotation) % 360;
            // Every row from this method gets z-index 1.
            row["zindex"] = 1;
            row["FieldName"] = fieldName;

            table.Rows.Add(row);
            }

            return table;
        }


        /// <summary>
        /// OCR結果（Azure Document Intelligence）から DataTable で 行単位の位置情報「LINE」を取得
        /// </summary>
        public DataSet1.DataTableTextPlacementDataTable LoadOcrJson_LINE(string json,
             PageInfo pageInfo, bool isPortrait, bool isHorizontal, int rotateByUser)
        {
            // Uses the service's own line list for each page instead of rebuilding lines from
            // words; each line becomes one row unless its box, after the angle swap, is under 3
            // image pixels high.
            var table = new DataSet1.DataTableTextPlacementDataTable();
            // Azure OCRから得た解析ページの各幅と高さ
            double width = pageInfo.PageImage.Width;
            double height = pageInfo.PageImage.Height;

            // ページの角度が90度または270度の場合は幅と高さを入れ替える
            if (pageInfo.Rotation % 180 != 0)
            {
                double temp = height;
                height = width;
                width = temp;
            }

            var root = JObject.Parse(json);
            var pages = root["analyzeResult"]["pages"];
            foreach (var page in pages)
            {
                int pageNum = (int)page["pageNumber"];
                int count = 0;
                int angle = NormalizeAngle((double)page["angle"]);  // 傾き角度（Azureが判定した）

                foreach (var line in page["lines"])
                {
                    string text = line["content"].ToString();
                    // Needs eight polygon values. The axis-aligned box around the four corners
                    // gives the centre and size, so a tilted line gets a box larger than its text.
                    var polygon = line["polygon"].Select(v => (double)v).ToArray();

                    double[] polyX = new double[] { polygon[0], polygon[2], polygon[4], polygon[6] };
                    double[] polyY = new double[] { polygon[1], polygon[3], polygon[5], polygon[7] };

                    // 座標の最小・最大を使って幅・中心を算出
                    double minX = polyX.Min();
                    double maxX = polyX.Max();
                    double minY = polyY.Min();
                    double maxY = polyY.Max();
                    double centerX = (minX + maxX) / 2;
                    double centerY = (minY + maxY) / 2;

                    // 外接矩形の幅と高さ
                    double width2 = maxX - minX;
                    double height2 = maxY - minY;

                    // A page angle of 90 or 270 exchanges the box's width and height; 0 and 180
                    // keep them.
                    switch (angle % 180)
                    {
                        case 0:
                            break;

                        case 90:
                            // Swap
                            double tempWidth = height2;
                            height2 = width2;
                            width2 = tempWidth;
                            break;
                    }

                    // 高さが小さすぎると無視
                    if (height2 < 3) continue;

                    // ページの割合に変換
                    double left = (centerX / width);
                    double top = (centerY / height);
                    double wwidth = (width2 / width);
                    double hheight = (height2 / height);

                    // 縦長・横長に応じて短辺・長辺で割合に変換
                    double minLen = Math.Min(width, height);
                    double maxLen = Math.Max(width, height);

                    // These replace the plain ratios: portrait divides x by the short side and y
                    // by the long side, landscape the reverse; Left and Top are the box centre.
                    if (isPortrait)
                    {
                        left = centerX / minLen;
                        top = centerY / maxLen;
                        wwidth = width2 / minLen;
                        hheight = height2 / maxLen;
                    }
                    else
                    {
                        left = centerX / maxLen;
                        top = centerY / minLen;
                        wwidth = width2 / maxLen;
                        hheight = height2 / minLen;
                    }

                    // The image is assumed to be rendered at 150 DPI; heightPt is the page height in
                    // points at that resolution.
                    double dpi = 150;
                    var heightPt = height * (72.0 / dpi);

                    double glyphHeight = Math.Min(width2, height2); // 文字高さ
                    // heightPt divided by height cancels out, so scale is 25.4/150 millimetres per
                    // pixel, and the 2.8346 points-per-millimetre factor below turns that into
                    // 0.48 pt per pixel; e.g. a 40 px glyph gives 19.2, times 0.8 is 15.36,
                    // snapped to 16.
                    double scale = heightPt * 25.4 / 72 / height;
                    int verticalRotation = 0;

                    // Same vertical rule as in LoadOcrJson_Words: a box taller than wide is turned
                    // 90 degrees, with top = left, left = 1 - top, and width and height swapped.
                    if (glyphHeight != height2)
                    {
                        verticalRotation = 90;
                        // swap
                        double tempTop = top;
                        top = left;
                        left = 1.0 - tempTop;

                        double tempHeight = hheight;
                        hheight = wwidth;
                        wwidth = tempHeight;
                    }

                    double fontSize = glyphHeight * scale * 2.834645669291339;
                    fontSize = fontSize * 0.8; // 文字サイズ補正
                    fontSize = SnapFontSize(fontSize);

                    int colorARGB = 0;
                    int style = 0;

                    // count restarts on each page, so zindex runs 1, 2, 3 within a page and can
                    // repeat across pages; lines skipped for being too short take no number.
                    count++;
                    string baseName = "hidetext_ocr_";
                    string fieldName = baseName;
                    int suffix = 1;
                    // The table spans all pages, so field names stay unique across the whole
                    // document.
                    while (table.AsEnumerable().Any(r => r.Field<string>("FieldName") == fieldName))
                    {
                        fieldName = $"{baseName}_{suffix}";
                        suffix++;
                    }

                    var row = table.NewRow();
                    row["Font"] = "Meiryo";
                    row["Size"] = fontSize;
                    row["ColorARGB"] = colorARGB;
                    row["Text"] = text;
                    row["Top"] = top;
                    row["Left"] = left;
                    row["Style"] = style;
                    row["Page"] = pageNum;
                    row["URL"] = null;
                    row["ID"] = fieldName;
                    row["Width"] = wwidth;
                    row["Height"] = hheight;
                    row["Rotation"] = (rotateByUser + verticalRotation) % 360;
                    row["zindex"] = count;
                    row["FieldName"] = fieldName;

                    table.Rows.Add(row);
                }
            }

            return table;

        }


        /// <summary>
        /// OCR結果（Azure Document Intelligence）から DataTable で 文章単位の位置情報「CONTENT」を取得
        /// </summary>
        public DataSet1.DataTableTextPlacementDataTable LoadOcrJson_CONTENT(string json, PageInfo pageInfo)
        {
            // Produces exactly one row holding the whole content text, on page 1 at rotation 0,
            // sized by measuring it as WPF lays it out in Meiryo 10.5; creating the TextBlock
            // needs an STA thread, as WPF controls do.
            var table = new DataSet1.DataTableTextPlacementDataTable();
            // ページの解析された幅と高さ
            double SourcePageWidth = pageInfo.PageImage.Width;
            double SourcePageHeight = pageInfo.PageImage.Height;

            var root = JObject.Parse(json);
            string content = root["analyzeResult"]["content"].ToString();
            int pageNum = 1;
            int count = 0;

            double fSize = 10.5;
            var textBlock = new System.Windows.Controls.TextBlock
            {
                Text = content,
                FontFamily = new System.Windows.Media.FontFamily("Meiryo"),
                FontSize = fSize,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };

            // With unlimited width, wrapping never takes effect, so the measured width is that of
            // the longest newline-separated line and the height grows with the line count. The
            // size is in device-independent units and is compared directly with image pixels.
            textBlock.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));

            var desiredSize = textBlock.DesiredSize;
            double width2 = desiredSize.Width;
            double height2 = desiredSize.Height;

            // Clamping keeps the width and height fractions at 1.0 or below.
            if (width2 > SourcePageWidth)
            {
                width2 = SourcePageWidth;
            }
            if (height2 > SourcePageHeight)
            {
                height2 = SourcePageHeight;
            }

            int angle = 0;
            //中心座標と幅・高さ
            double centerX = width2 / 2;
            double centerY = height2 / 2;
            {
                double left = centerX / SourcePageWidth;
                double top = centerY / SourcePageHeight;
                double hLen = width2 / SourcePageWidth;
                double vLen = height2 / SourcePageHeight;

                int colorARGB = 0;
                int style = 0;

                string baseName = "hidetext_ocr_";
                string fieldName = baseName;
                count++;
                int suffix = 1;
                while (table.AsEnumerable().Any(r => r.Field<string>("FieldName") == fieldName))
                {
                    fieldName = $"{baseName}_{suffix}";
                    suffix++;
                }

                var row = table.NewRow();
                row["Font"] = "Meiryo";
                row["Size"] = fSize;
                row["ColorARGB"] = colorARGB;
                row["Text"] = content;
                row["Top"] = top;
                row["Left"] = left;
                row["Style"] = style;
                row["Page"] = pageNum;
                row["URL"] = null;
                row["ID"] = fieldName;
                row["Width"] = hLen;
                row["Height"] = vLen;
                row["Rotation"] = angle;
                row["zindex"] = count;
                row["FieldName"] = fieldName;

                table.Rows.Add(row);
            }

            return table;

        }


        /// <summary>
        /// Compares only the first page's width and height; equal sides count as portrait, and a
        /// missing first page gives null.
        /// </summary>
        public bool? DetectPageOrientationIsPortrait(string json)
        {
            var root = JObject.Parse(json);
            var page1 = root["analyzeResult"]?["pages"]?[0];
            if (page1 == null) return null;

            double width = (double)page1["width"];
            double height = (double)page1["height"];
            // 傾き角度
            // 0 / 90 / 180 / 270
            NormalizeAngle((double)page1["angle"]);

            if (width > height)
            {
                return false;    // Landscape
            }
            else
            {
                return true;     // Portrait
            }
        }
        /// <summary>
        /// Examines only the first page's words. Returns null when there are no pages, no words
        /// array or no words; otherwise returns DetectVerticalByFlow's decision using the snapped
        /// page angle.
        /// </summary>
        public bool? DetectIsVerticalByJson(string json, PageInfo pageInfo)
        {
            double SourceWidth = pageInfo.PageImage.Width;
            double SourceHeight = pageInfo.PageImage.Height;

            var root = JObject.Parse(json);
            var pages = root["analyzeResult"]["pages"];
            if (pages == null || pages.Count() == 0) return null;

            var page = pages[0];
            var tokens = page["words"];
            if (tokens == null) return null;

            var angle = NormalizeAngle((double)page["angle"]);
            var words = tokens.Select(w => new WordInfo(w, angle)).ToList();
            if (words.Count == 0) return null;

            return DetectVerticalByFlow(words, angle);
        }

        /// <summary>
        /// Returns the first page's angle snapped by NormalizeAngle, or null when there is no first
        /// page.
        /// </summary>
        public int? DetectAngle(string json)
        {
            var root = JObject.Parse(json);
            var page = root["analyzeResult"]?["pages"]?[0];
            if (page == null) return null;

            return NormalizeAngle((double)page["angle"]);
        }
    }
}
