using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;

namespace PDFNET
{
    /// <summary>
    /// One tree row: a folder, or a file row that may join a PDF and its companion.
    /// </summary>
    public class TreeItem : INotifyPropertyChanged
    {
        public string? Name { get; set; }
        public string? FullPath { get; set; }

        public bool IsDummy { get; set; } // 展開用ダミーフラグ

        //フォルダか判定
        public bool IsFolder => Directory.Exists(FullPath);

        // ファイルか判定（フォルダでなければファイル）
        public bool IsFile => !IsFolder && !IsDummy;

        private bool _isExpanded = false;
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));

                    // Fires on every collapse-then-expand; lazy handlers rely on IsLoaded to stay
                    // idempotent.
                    if (_isExpanded && !IsDummy)
                    {
                        // 展開イベントを発火
                        OnExpanded?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }

        public event EventHandler? OnExpanded;

        public bool IsLoaded { get; set; } = false;

        public event PropertyChangedEventHandler? PropertyChanged;

        public void ApplyFilter(string? keyword)
        {
            VisibleChildren.Clear();
            foreach (var child in AllChildren)
            {
                // Folders are always shown and filtered recursively, even when nothing inside
                // matches. A folder inside an archive is not a real directory, so having children
                // also counts.
                if (child.IsFolder || child.AllChildren.Count > 0)
                {
                    VisibleChildren.Add(child);
                    child.ApplyFilter(keyword);
                }
                else
                {
                    // A null Name on a non-folder child throws here when a keyword is set. The
                    // loading placeholder is always kept, so an unloaded folder keeps its arrow.
                    if (child.IsDummy || string.IsNullOrEmpty(keyword) ||
                        child.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    {
                        VisibleChildren.Add(child);
                    }
                }
            }
        }
        public ObservableCollection<TreeItem> AllChildren { get; set; } = new();
        public ObservableCollection<TreeItem> VisibleChildren { get; set; } = new();

        //同じファイル名の PDF と PDF© をツリー上に1行で表示
        public bool HasPdf { get; set; }
        public bool HasPdfNet { get; set; }
        public bool HasBoth => HasPdf && HasPdfNet;

        // 内部的に使用するパス
        public string? PdfPath { get; set; }  // HasPdf = true のとき使用
        public string? PdfNetPath { get; set; }  // HasPdfNet = true のとき使用


        //PDF と PDF©の違いを色で区別
        public Brush NodeColor
        {
            get
            {
                // A new brush is created on each read of a row that has both.
                if (HasPdf && HasPdfNet)
                    return new SolidColorBrush(Color.FromRgb(51, 102, 170)); // #FF3366AA（両方あり）
                if (HasPdfNet)
                    return Brushes.Blue; // PDF©だけ青
                return Brushes.Black; // PDFだけ黒
            }

        }
    }
}
