/*
 * Defines the data types shared across the app. WordInfo reads one OCR word from a JSON token with
 * "content", "polygon" and "span" fields and turns its four-corner polygon into a box. LineInfo
 * merges the polygons of several WordInfo objects into one enclosing box. PageInfo and PageRawInfo
 * describe pages that travel as JSON to and from PDFNETWorker. PageInfo raises PropertyChanged for
 * its number and rotation so bound views follow them. The remaining types hold search hits,
 * encryption slots, paper sizes and fixed file paths.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Annotations;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;

namespace PDFNET
{
    public class WordInfo
    {
        public string Text;
        public double X, Y, Width, Height, CenterX, CenterY;
        public double[] Polygon;
        public int SpanOffset { get; set; }
        public int PageNumber { get; set; }
        /// <summary>
        /// Reads the polygon as corners (x1,y1)…(x4,y4): width runs from the first to the second
        /// corner along x, and height from the first to the fourth along y. It needs at least eight
        /// numbers and a span.offset, or the indexing or cast throws. Example: polygon
        /// [10,20,50,20,50,30,10,30] gives X=10, Y=20, Width=40, Height=10 and a centre of (30,25).
        /// </summary>
        public WordInfo(JToken w)
        {
            // WordInfoの作成
            Text = (string)w["content"] ?? "";
            Polygon = w["polygon"].Select(v => (double)v).ToArray();

            double x1 = Polygon[0];
            double y1 = Polygon[1];
            double x2 = Polygon[2];
            double y2 = Polygon[3];
            double x4 = Polygon[6];
            double y4 = Polygon[7];

            X = x1;
            Y = y1;
            Width = Math.Abs(x2 - x1);
            Height = Math.Abs(y4 - y1);
            CenterX = X + Width / 2;
            CenterY = Y + Height / 2;

            SpanOffset = (int)w["span"]["offset"];
        }
        /// <summary>
        /// For a page at 90 or 270 degrees, Width is measured along y and Height along x, so Width
        /// follows the word's reading direction. Polygon and SpanOffset are not set by this
        /// overload. Example: angle 90 with [100,10,100,60,80,60,80,10] gives Width=50, Height=20,
        /// CenterX=125 and CenterY=20.
        /// </summary>
        public WordInfo(JToken w, int angle)
        {
            // WordInfoの作成
            Text = (string)w["content"] ?? "";
            var polygon = w["polygon"].Select(v => (double)v).ToArray();
            // Polygon = (x1, y1),(x2, y2),(x3, y3),(x4, y4)
            double x1 = polygon[0];
            double y1 = polygon[1];
            double x2 = polygon[2];
            double y2 = polygon[3];
            double x3 = polygon[4];
            double y3 = polygon[5];
            double x4 = polygon[6];
            double y4 = polygon[7];

            X = x1;
            Y = y1;
            if (angle == 90 || angle == 270)
            {
                Width = Math.Abs(y2 - y1);
                Height = Math.Abs(x1 - x4);
            }
            else
            {
                Width = Math.Abs(x2 - x1);
                Height = Math.Abs(y4 - y1);
            }
            // 中心は幅と高さが決まってから求める
            CenterX = X + Width / 2;
            CenterY = Y + Height / 2;
        }
    }
    public class LineInfo
    {
        public string Text;
        public double X, Y, Width, Height, CenterX, CenterY;
        public List<WordInfo> Words;

        /// <summary>
        /// Joins the word texts with no separator. It then takes the min and max over all four
        /// corners of every word to get an axis-aligned box. Every word needs a Polygon, and an
        /// empty list makes Min throw. Example: words spanning x 10–50 and 55–90, both with y
        /// 20–30, give X=10, Width=80 and a centre of (50,25).
        /// </summary>
        public LineInfo(List<WordInfo> words)
        {
            Words = words;
            Text = string.Concat(words.Select(w => w.Text));
            var allX = new List<double>();
            var allY = new List<double>();
            foreach (var w in words)
            {
                var poly = w.Polygon;
                allX.Add(poly[0]);
                allY.Add(poly[1]);
                allX.Add(poly[2]);
                allY.Add(poly[3]);
                allX.Add(poly[4]);
                allY.Add(poly[5]);
                allX.Add(poly[6]);
                allY.Add(poly[7]);
            }
            double minX = allX.Min(), maxX = allX.Max();
            double minY = allY.Min(), maxY = allY.Max();
            X = minX;
            Y = minY;
            Width = maxX - minX;
            Height = maxY - minY;
            CenterX = (minX + maxX) / 2;
            CenterY = (minY + maxY) / 2;
        }

    }

    /// <summary>
    /// 表示中の1ページ。PageImage 以外は paging 用 JSON で PDFNETWorker に渡る。
    /// </summary>
    public class PageInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Left out of the JSON, so only numbers, rotation and size in points cross to the worker.
        /// </summary>
        [JsonIgnore]
        public ImageSource? PageImage { get; set; }
        // 番号と回転（0/90/180/270）は表示が追従するよう通知する
        private int _pageNumber;
        public int PageNumber
        {
            get => _pageNumber;
            set { _pageNumber = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PageNumber))); }
        }
        /// <summary>
        /// Set without change notification, unlike PageNumber and Rotation.
        /// </summary>
        public int OriginalPageNumber { get; set; }
        private int _rotation;
        public int Rotation
        {
            get => _rotation;
            set { _rotation = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Rotation))); }
        }
        public double WidthPt { get; set; }
        public double HeightPt { get; set; }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    // pdf2png / imageonly の1ページ（Bytes は JSON では base64）
    public class PageRawInfo
    {
        /// <summary>
        /// Starts as an empty array, so it is not null when the JSON omits it.
        /// </summary>
        public byte[] Bytes { get; set; } = Array.Empty<byte>();
        public int OriginalPageNumber { get; set; }
        public int Rotation { get; set; }
        public double WidthPt { get; set; }
        public double HeightPt { get; set; }
    }

    // makeblankpage の標準出力
    public class WorkerResult
    {
        public List<PageInfo> PageInfo { get; set; } = new();
    }

    // getpagesizes の用紙（ポイント）
    public class PaperInfo
    {
        public string Name { get; set; } = "";
        public double Width { get; set; }
        public double Height { get; set; }
    }

    // gettagtext の1ページ分
    public class PdfPageTextInfo
    {
        public int PageNumber { get; set; }
        public List<PdfTagText> Items { get; set; } = new();
    }
    public class PdfTagText
    {
        public string? Tag { get; set; }
        public string? Text { get; set; }
    }

    public enum HitType { PdfText, FileName, Separator }

    // 検索結果（ComboBox にはそのまま表示されるので ToString が表示文字列）
    public class SearchHit
    {
        public HitType Type { get; set; }
        public string? FilePath { get; set; }
        public TreeItem? Node { get; set; }
        public int PageNumber { get; set; }
        public UglyToad.PdfPig.Core.PdfRectangle Rect { get; set; }
        public string? Text { get; set; }
        public override string ToString() => Text ?? "";
    }

    public enum CanvasMode { None, Stamp, DrawText, DrawRectangle, Line }

    // 暗号化設定（空きスロットは UserPassword == null かつ Permissions == 0）
    public class PdfEncryptionSettings
    {
        public string? Name { get; set; }
        public string? UserPassword { get; set; }
        public string? OwnerPassword { get; set; }
        /// <summary>
        /// A bit mask: 4 print, 8 modify contents, 16 copy, 32 modify annotations, as read and
        /// written by EncryptWindow.
        /// </summary>
        public int Permissions { get; set; }
        public int EncryptionType { get; set; }
    }

    public class LicenseResponse
    {
        public bool success { get; set; }
    }

    public static class Config
    {
        // PDFNETWorker.exe はアプリの worker フォルダに置く
        public static string workerPath = System.IO.Path.Combine(AppContext.BaseDirectory, "worker", "PDFNETWorker.exe");
        // ライセンスファイル（作成するものはない）
        public static string pclicense_path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PDFNET", "pclicense.txt");
        /// <summary>
        /// Sits in the same application-data folder as pclicense.txt.
        /// </summary>
        public static string license_path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PDFNET", "license.txt");
    }
}

namespace PDFNET.Models
{
}
