/*
 * Holds the OCR dialog's layout choices as two pairs of complementary flags, paper
 * portrait/landscape and horizontal/vertical text. Each pair is backed by one field, so binding
 * either side updates both. Setters raise change events for both names of a pair and skip
 * unchanged values. The two SetXFromOcr methods seed the flags from OCR JSON through OcrService,
 * and a separate text property carries the extraction-rate label the window shows.
 */
using System.ComponentModel;
using System.Resources;
using System.Runtime.CompilerServices;

namespace PDFNET
{
    public class OcrSettingsViewModel : INotifyPropertyChanged
    {

        // ExtractRateLines用
        private string _extractRateLines;
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string ExtractRateLines
        {
            get => _extractRateLines;
            set
            {
                // Raises on every assignment, even when the text is unchanged.
                _extractRateLines = value;
                OnPropertyChanged(nameof(ExtractRateLines));
            }
        }


        // ------------------------
        // 内部フィールド
        // ------------------------
        private bool _isPaperPortrait = true;
        private bool _isHorizontalText = true;

        // ------------------------
        // 用紙向き
        // ------------------------
        public bool IsPaperPortrait
        {
            get => _isPaperPortrait;
            set
            {
                // The early return keeps repeated assignments from raising events.
                if (_isPaperPortrait == value) return;
                _isPaperPortrait = value;
                OnPropertyChanged(nameof(IsPaperPortrait));
                OnPropertyChanged(nameof(IsPaperLandscape));
            }
        }

        public bool IsPaperLandscape
        {
            get => !_isPaperPortrait;
            // Setting either side to false flips the pair, e.g. IsPaperLandscape = false makes
            // IsPaperPortrait true.
            set => IsPaperPortrait = !value;
        }

        // ------------------------
        // 文字方向
        // ------------------------
        public bool IsHorizontalText
        {
            get => _isHorizontalText;
            set
            {
                if (_isHorizontalText == value) return;
                _isHorizontalText = value;
                OnPropertyChanged(nameof(IsHorizontalText));
                OnPropertyChanged(nameof(IsVerticalText));
            }
        }

        public bool IsVerticalText
        {
            get => !_isHorizontalText;
            set => IsHorizontalText = !value;
        }


        // ------------------------
        // 物理回転角度（結果）
        // ------------------------
        public int PhysicalRotateAngle
        {
            get
            {
                if (IsPaperPortrait) return 0;
                return 90;
            }
        }


        // ------------------------
        // 互換用プロパティ
        // ------------------------
        public bool IsTextVertical => IsVerticalText;


        public void SetPaperOrientationFromOcr(string json)
        {
            var ocrService = new OcrService();
            var isPortrait = ocrService.DetectPageOrientationIsPortrait(json);

            // A null result means the orientation was not detected, and it falls back to portrait
            // just like a true result.
            if (isPortrait == null || isPortrait == true)
            {
                IsPaperPortrait = true;   // 縦
            }
            else
            {
                IsPaperLandscape = true;  // 横
            }
        }

        public void SetReadingFlowFromOcr(string json,PageInfo pageinfo)
        {
            var ocrService = new OcrService();
            var isVertical = ocrService.DetectIsVerticalByJson(json,pageinfo);

            // Only an explicit true selects vertical text; false and null both give horizontal.
            if (isVertical == true)
            {
                IsVerticalText = true;    // 縦
            }
            else
            {
                IsHorizontalText = true;  // 横
            }
        }
    }

}
