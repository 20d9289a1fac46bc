/*
 * Manages a list of stamp images backed by rows of a typed stamp table, plus a selectable list of
 * standard seal sizes in millimetres. Stamp sizes live in the row's width and height as short
 * units at 2.5 per mm. Choosing a seal writes its size into the selected row, and editing the size
 * by hand clears the seal choice once it no longer matches within 0.25mm. Selecting a stamp
 * reverses this by picking the matching seal. Additions, deletions and size edits set IsModified,
 * which SaveToXml clears after writing the table; RelayCommand wraps a parameterless action for
 * the delete button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Input;


namespace PDFNET
{
    /// <summary>
    /// One standard seal size; Height and Width are in millimetres.
    /// </summary>
    public class SealOption
    {
        public string Type { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Note { get; set; }

        /// <summary>
        /// Label for the combo box, with Height before Width and the note in brackets only when
        /// present; e.g. Height 6, Width 5 with a note gives the type, 6×5mm, then the note.
        /// </summary>
        public string Display =>
            string.IsNullOrEmpty(Note)
                ? $"{Type}：{Height}×{Width}mm"
                : $"{Type}：{Height}×{Width}mm（{Note}）";
    }

    public class StampListViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public ObservableCollection<SealOption> SealOptions { get; set; }

        private SealOption _selectedOption;
        public SealOption SelectedOption
        {
            get => _selectedOption;
            set
            {
                // The setter does not compare with the old value, so reassigning the same option
                // still rewrites the row size.
                _selectedOption = value;
                OnPropertyChanged(nameof(SelectedOption));

                // Only with a stamp selected does picking an option overwrite the row size. 2.5
                // units per mm is used throughout, so 10.5mm becomes 26 and 13.5mm 34 after
                // rounding to short.
                if (SelectedStamp?.Row != null && value != null)
                {
                    // 高さと幅の両方を書き終えるまで整合チェックを止める（高さだけ変えた時点で古い幅と比べない）
                    _applyingOption = true;
                    StampHeight = (short)Math.Round(value.Height * 2.5);
                    StampWidth = (short)Math.Round(value.Width * 2.5);
                    _applyingOption = false;
                    // Raised again after the flag is cleared so bindings refresh even when neither
                    // size changed and the setters raised nothing.
                    OnPropertyChanged(nameof(StampHeight));
                    OnPropertyChanged(nameof(StampWidth));
                }
            }
        }

        private bool _applyingOption;

        private double _height;
        public double Height
        {
            get => _height;
            set
            {
                _height = value;
                OnPropertyChanged(nameof(Height));
            }
        }

        private double _width;
        public double Width
        {
            get => _width;
            set
            {
                _width = value;
                OnPropertyChanged(nameof(Width));
            }
        }
        /// <summary>
        /// Table that owns every stamp row, including rows whose image file was missing at load and
        /// so have no list item; SaveToXml writes all of them.
        /// </summary>
        private DataSet1.DataTableStampDataTable DataTableStamp;

        /// <summary>
        /// Scales the row size by 96/72, e.g. 30 units give 40. The result is 0 when no stamp or
        /// row is selected, because the null-conditional makes the product nullable before ??
        /// applies.
        /// </summary>
        public double StampWidthDIP => SelectedStamp?.Row?.width * 96.0 / 72.0 ?? 0;
        public double StampHeightDIP => SelectedStamp?.Row?.height * 96.0 / 72.0 ?? 0;

        private bool _isModified;
        public bool IsModified
        {
            get => _isModified;
            private set
            {
                // Raises only on a real change, so repeated edits do not flood listeners.
                if (_isModified != value)
                {
                    _isModified = value;
                    OnPropertyChanged(nameof(IsModified));
                }
            }
        }

        public short StampWidth
        {
            get => SelectedStamp?.Row?.width ?? 0;
            set
            {
                // Writes straight into the selected DataRow; an unchanged value or no selection
                // does nothing and leaves IsModified as it is.
                if (SelectedStamp != null && SelectedStamp.Row.width != value)
                {
                    SelectedStamp.Row.width = value;
                    IsModified = true;
                    OnPropertyChanged(nameof(StampWidth));
                    OnPropertyChanged(nameof(StampWidthDIP));
                    CheckSealOptionConsistency();
                }
            }
        }

        public short StampHeight
        {
            get => SelectedStamp?.Row?.height ?? 0;
            set
            {
                if (SelectedStamp != null && SelectedStamp.Row.height != value)
                {
                    SelectedStamp.Row.height = value;
                    IsModified = true;
                    OnPropertyChanged(nameof(StampHeight));
                    OnPropertyChanged(nameof(StampHeightDIP));
                    CheckSealOptionConsistency();
                }
            }
        }

        /// <summary>
        /// 横方向の伸縮が可能となっているので、不一致になるとく
        /// Heightを手入力したとき
        /// </summary>
        private void CheckSealOptionConsistency()
        {
            // Tolerance under 0.25mm. One unit is 0.4mm, so a size rounded to short (at most 0.2mm
            // off, e.g. 5mm gives 12, read back as 4.8mm) passes and the next unit does not.
            if (SelectedOption == null || _applyingOption) return;
            // Converts units back to mm, e.g. 26 units give 10.4mm, which is within 0.25 of a
            // 10.5mm seal.
            double heightMm = StampHeight / 2.5;
            double widthMm = StampWidth / 2.5;

            bool ok =
                Math.Abs(SelectedOption.Height - heightMm) < 0.25 &&
                Math.Abs(SelectedOption.Width - widthMm) < 0.25;

            if (!ok)
            {
                // prev is kept to tell whether the first option was the one rejected. The backing
                // field, not the property, is cleared below so the SelectedOption setter does not
                // rewrite the row size.
                var prev = SelectedOption;

                // ComboBoxを強制リセット（先頭へ）
                _selectedOption = null;   // ← 物理破壊
                OnPropertyChanged(nameof(SelectedOption));

                // 先頭に戻す
                if (SealOptions.Count > 0 && !ReferenceEquals(prev, SealOptions[0]))
                {
                    // Bindings see the selection go null, then the first option, then null again.
                    // This bounce is skipped when the list is empty or the rejected option was
                    // already first, leaving only the single null.
                    _selectedOption = SealOptions[0];
                    OnPropertyChanged(nameof(SelectedOption));

                    // 戻したら再びnullにして次の選択を受け付ける
                    _selectedOption = null;
                    OnPropertyChanged(nameof(SelectedOption));
                }
            }


        }


        public void SaveToXml(string path)
        {
            // The whole table is written without schema; IsModified is cleared only after the
            // write returns, so a throwing write leaves it set.
            DataTableStamp.WriteXml(path, XmlWriteMode.IgnoreSchema);
            IsModified = false;
        }

        public ObservableCollection<StampItem> StampItems { get; set; }

        private StampItem _selectedStamp;
        public StampItem SelectedStamp
        {
            get => _selectedStamp;
            set
            {
                // Reference comparison: reselecting the same item raises nothing and leaves the
                // seal choice as it is.
                if (!ReferenceEquals(_selectedStamp, value))
                {
                    _selectedStamp = value;
                    OnPropertyChanged(nameof(SelectedStamp));
                    OnPropertyChanged(nameof(StampWidth));
                    OnPropertyChanged(nameof(StampHeight));
                    OnPropertyChanged(nameof(StampWidthDIP));
                    OnPropertyChanged(nameof(StampHeightDIP));
                    (DeleteCommand as RelayCommand)?.RaiseCanExecuteChanged();

                    // 選択中スタンプから SealOption を復元する
                    if (value?.Row != null)
                    {
                        // Picks the first seal whose size matches within 0.25mm, or null if none
                        // match. Assigning SelectedOption then rewrites the row size to that
                        // seal's exact value.
                        double heightMm = value.Row.height / 2.5;
                        double widthMm = value.Row.width / 2.5;

                        // 同じサイズのSealOptionを検索（誤差を許容）
                        var match = SealOptions.FirstOrDefault(opt =>
                            Math.Abs(opt.Height - heightMm) < 0.25 &&
                            Math.Abs(opt.Width - widthMm) < 0.25);

                        // 見つかったらComboBoxを選択状態に
                        SelectedOption = match;
                    }
                    else
                    {
                        SelectedOption = null;    // 選択が解除されたときはクリア
                    }
                }
            }
        }
            public ICommand DeleteCommand { get; }


        public StampListViewModel(DataSet1.DataTableStampDataTable dataTableStamp)
        {
            DataTableStamp = dataTableStamp;
            StampItems = new ObservableCollection<StampItem>();

            // Only rows whose image file exists become list items; the others stay in the table
            // untouched.
            foreach (DataSet1.DataTableStampRow row in dataTableStamp)
            {
                if (File.Exists(row.filename))
                {
                    StampItems.Add(new StampItem
                    {
                        Row = row,
                        Icon = Imaging.LoadStampImage(row.filename)
                    });
                }
            }

            // CanExecute re-reads SelectedStamp each time it is queried, and the SelectedStamp
            // setter announces changes.
            DeleteCommand = new RelayCommand(DeleteSelectedStamp, () => SelectedStamp != null);

            // Fixed seal sizes in mm. A stamp matches one only when both height and width agree
            // within 0.25mm, and the first match in this order wins.
            SealOptions = new ObservableCollection<SealOption>
        {
            new SealOption{ Type="訂正印", Height=6, Width=6 },
            new SealOption{ Type="訂正印", Height=6, Width=5, Note="楕円" },
            new SealOption{ Type="認印", Height=10.5, Width=10.5 },
            new SealOption{ Type="認印", Height=12, Width=12, Note="大" },
            new SealOption{ Type="銀行印", Height=13.5, Width=13.5 },
            new SealOption{ Type="実印", Height=15, Width=15 },
            new SealOption{ Type="法人銀行印", Height=16.5, Width=16.5 },
            new SealOption{ Type="法人代表印", Height=18, Width=18 },
            new SealOption{ Type="角印", Height=21, Width=21, Note="小" },
            new SealOption{ Type="角印", Height=24, Width=24, Note="中" }
        };
        }

        public void AddStampFromFile(string filePath)
        {
            IsModified = true;

            if (!File.Exists(filePath)) return;

            // New rows start at 30×30 units, which is 12mm at 2.5 per mm and so matches the 12mm
            // seal option.
            DataSet1.DataTableStampRow newRow = DataTableStamp.NewDataTableStampRow();

            newRow.filename = filePath;
            newRow.width =30;
            newRow.height = 30;
            newRow.defaultx = 0;
            newRow.defaulty = 0;
            newRow.forecolor = 0;
            newRow.transparentcolor = 0xFFFFFF;
            newRow.flgtransparent = true;

            DataTableStamp.Rows.Add(newRow);

            StampItems.Add(new StampItem
            {
                Row = newRow,
                Icon = Imaging.LoadStampImage(filePath)
            });
        }

        public void DeleteSelectedStamp()
        {
            if (SelectedStamp == null) return;
            IsModified = true;
            // The row is removed from the table and the item from the list while the stamp is
            // still selected. Only then is the selection cleared, which also clears the seal
            // choice and disables the delete command.
            DataTableStamp.Rows.Remove(SelectedStamp.Row);
            StampItems.Remove(SelectedStamp);
            SelectedStamp = null;
        }

        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Minimal ICommand around a parameterless action; the command parameter is ignored.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool>? canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => canExecute == null || canExecute();
        public void Execute(object? parameter) => execute();

        public event EventHandler? CanExecuteChanged;
        /// <summary>
        /// CanExecuteChanged fires only when this is called; it is not tied to WPF's requery
        /// events.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

}
