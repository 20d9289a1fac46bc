using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PDFNET
{
    /// <summary>
    /// 文字入力ダイアログ（wordWindow）の ViewModel。MainWindow がダイアログ後に値を読む。
    /// </summary>
    public class WordsControlViewModel : ViewModelBase
    {
        private string _textContent = "";
        public string TextContent
        {
            get => _textContent;
            set => SetProperty(ref _textContent, value ?? ""); // null は空文字として扱う
        }

        private string _fieldName = "";
        public string FieldName
        {
            get => _fieldName;
            set => SetProperty(ref _fieldName, value ?? "");
        }

        private string _linkText = "";
        public string linkText
        {
            get => _linkText;
            set => SetProperty(ref _linkText, value ?? "");
        }

        // 発行数（1 なら1個だけ配置）
        private int _issueCount = 1;
        public int IssueCount
        {
            get => _issueCount;
            set => SetProperty(ref _issueCount, value);
        }

        private bool _freeLicense = true;
        public bool FreeLicense
        {
            get => _freeLicense;
            set => SetProperty(ref _freeLicense, value);
        }

        private bool _isBold;
        public bool IsBold
        {
            get => _isBold;
            set => SetProperty(ref _isBold, value);
        }

        private bool _isItalic;
        public bool IsItalic
        {
            get => _isItalic;
            set => SetProperty(ref _isItalic, value);
        }

        private bool _isUnderline;
        public bool IsUnderline
        {
            get => _isUnderline;
            set => SetProperty(ref _isUnderline, value);
        }

        // インストール済みフォントのファミリー名（行の Font に入る名前）
        public List<string> PdfFonts { get; } = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n).ToList();

        // よく使うポイントサイズ
        public List<double> FontSizes { get; } = new List<double> { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };

        private string _selectedPdfFont = "Meiryo";
        public string SelectedPdfFont
        {
            get => _selectedPdfFont;
            // 一覧にないフォント名で ComboBox が null を返しても、行の Font は空にしない
            set { if (!string.IsNullOrEmpty(value)) SetProperty(ref _selectedPdfFont, value); }
        }

        // ポイント単位（行の Size に入る）
        private double _selectedFontSize = 12;
        public double SelectedFontSize
        {
            get => _selectedFontSize;
            set => SetProperty(ref _selectedFontSize, value);
        }

        // 名前付きの不透明色（ARGB が 0xFF で始まる色）
        public List<ColorItem> Colors { get; } = typeof(System.Windows.Media.Colors).GetProperties()
            .Select(p => new ColorItem { Name = p.Name, Brush = new SolidColorBrush((Color)p.GetValue(null)!) })
            .Where(c => c.Brush.Color.A == 255).ToList();

        private ColorItem? _selectedColor;
        public ColorItem? SelectedColor
        {
            get => _selectedColor;
            set => SetProperty(ref _selectedColor, value);
        }

        public WordsControlViewModel()
        {
            _selectedColor = Colors.FirstOrDefault(c => c.Name == "Black");
        }

        // 以下は選択値から作る WPF の値（MainWindow が TextBlock に設定する）
        public FontFamily FontFamily => new FontFamily(SelectedPdfFont);
        public double FontSize => SelectedFontSize; // ポイント（呼び出し側で 96/72 を掛ける）
        public FontWeight FontWeight => IsBold ? FontWeights.Bold : FontWeights.Normal;
        public FontStyle FontStyle => IsItalic ? FontStyles.Italic : FontStyles.Normal;
        public TextDecorationCollection? TextBoxTextDecorations => IsUnderline ? TextDecorations.Underline : null;
        public Brush ForegroundBrush => SelectedColor?.Brush ?? Brushes.Black;
    }
}
