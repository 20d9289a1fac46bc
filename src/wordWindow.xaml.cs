/*
 * Runs a dialog that edits a text placement through a WordsControlViewModel, which also serves as
 * its data context. The constructor copies an optional placement row into the view model, decoding
 * its style bits and matching its color against the view model's color list. On load, the license
 * flag decides whether the link and the field name can be edited, and a random field name is
 * generated where needed. The other handlers limit the field name to printable ASCII without
 * spaces, keep the issue count numeric, add Shift+Enter line breaks and let letter keys cycle
 * through the colors. OK refuses a reserved field name before closing with a true result.
 */
using DataSet1TableAdapters;
using PDFNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UglyToad.PdfPig.Content;
using MessageBox = System.Windows.MessageBox;

namespace PDFNET
{
    public partial class wordWindow : Window
    {
        private WordsControlViewModel _viewModel;
        /// <summary>
        /// Holds field names already in use; when it is null, Button_OK_Click skips the duplicate
        /// check.
        /// </summary>
        private List<string> _reservedFieldName;


        public DataSet1.DataTableTextPlacementRow? PlacementRow { get; }
        public wordWindow(
            WordsControlViewModel viewModel,
            List<string> reservedFieldName = null,
            DataSet1.DataTableTextPlacementRow? placementRow = null,
            string title = "")

        {
            InitializeComponent();
            _reservedFieldName = reservedFieldName;
            _viewModel = viewModel;
            DataContext = _viewModel;
            PlacementRow = placementRow;
            // Must follow the _viewModel assignment, because it writes the row's values into that
            // view model.
            InitializePlacement();
            // An empty title keeps the window's existing title.
            if (title != "") this.Title = title;
        }
        private void InitializePlacement()
        {
            // Without a row, the view model keeps whatever values it already holds.
            if (PlacementRow == null) return;

            int flags = PlacementRow.Style;
            int colorARGB = PlacementRow.ColorARGB;
            // Forces the alpha byte to 0xFF so the stored color compares as opaque; for example,
            // 0x00336699 becomes 0xFF336699.
            int argb = unchecked((int)0xFF000000) | colorARGB; // A=0xFF 固定

            _viewModel.FieldName = PlacementRow.FieldName;
            // Style is a bit set of 1 for bold, 2 for italic and 4 for underline, so a value of 5
            // means bold and underlined.
            _viewModel.IsBold = (flags & 1) != 0;
            _viewModel.IsItalic = (flags & 2) != 0;
            _viewModel.IsUnderline = (flags & 4) != 0;
            _viewModel.TextContent = PlacementRow.Text;
            _viewModel.SelectedPdfFont = PlacementRow.Font;
            _viewModel.SelectedFontSize = PlacementRow.Size;


            var matchedColor = _viewModel.Colors
                .FirstOrDefault(c =>
                {
                    // Packs the brush color the same way as argb. With A at 255, the shift by 24
                    // lands in the sign bit and gives the same negative int as argb.
                    var col = c.Brush.Color; // System.Windows.Media.Color
                                             // Color → 32bit ARGB int に変換
                    int c32 = (col.A << 24) | (col.R << 16) | (col.G << 8) | col.B;
                    return c32 == argb;
                });
            // If no color matches, SelectedColor is left null.
            _viewModel.SelectedColor = matchedColor;


            _viewModel.FieldName = PlacementRow.FieldName;

        }






        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {

            // Contains is an exact, case-sensitive match on the text box content.
            if (_reservedFieldName != null && _reservedFieldName.Contains(textbox_FieldName.Text))
            {
                MessageBox.Show("すでに使われているフィールド名です。変更してください。");
                return;
            }


            DialogResult = true;
            this.Close();

        }


        /// <summary>
        /// Builds a string of the given length from a-z and A-Z, using a new Random on each call.
        /// </summary>
        private static string GenerateTagName(int length = 8)
        {
            Random random = new Random();
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A data context of another type skips the license setup, but the words box still gets
            // focus.
            var viewModel = DataContext as WordsControlViewModel;

            //フリーライセンスだったら
            if (viewModel != null)
            {
                // When FreeLicense is false, the link is editable and cleared, and the field name
                // is editable and gets a random tag if empty. Otherwise the link gets fixed
                // read-only text and the field name is locked.
                if (viewModel.FreeLicense == false)
                {
                    textbox_link.IsReadOnly = false;
                    this.checkbox_freelicense.IsChecked = false;
                    textbox_link.Text = "";
                    textbox_FieldName.IsEnabled = true;
                    if (String.IsNullOrEmpty(textbox_FieldName.Text))
                    {
                        textbox_FieldName.Text = GenerateTagName();
                    }
                }
                else
                {
                    textbox_link.IsReadOnly = true;
                    this.checkbox_freelicense.IsChecked = true;
                    textbox_link.Text = @"https://vendor-site.example/";
                    textbox_FieldName.IsEnabled = false;
                }
            }
            textbox_words.Focus();
        }



        private void textbox_words_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Shift on its own counts. Shift+Enter inserts a line break at the caret, moves
            // the caret past it and marks the key handled.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                var textBox = sender as TextBox;
                int caretIndex = textBox.CaretIndex;

                textBox.Text = textBox.Text.Insert(caretIndex, Environment.NewLine);
                textBox.CaretIndex = caretIndex + Environment.NewLine.Length;
                e.Handled = true;
            }
        }

        private void button_clear_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.TextContent = "";
            _viewModel.FieldName = "";
            // Clearing gives the field a new random name unless FreeLicense is true.
            if (_viewModel.FreeLicense == false)
            {
                _viewModel.FieldName = GenerateTagName();
            }

        }

        private void combobox_color_KeyDown(object sender, KeyEventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            if (combo == null)
                return;

            // Only letter keys have one-character names such as A. Digit keys give names such as
            // D1 and are ignored.
            string key = e.Key.ToString();
            if (key.Length != 1 || !char.IsLetter(key[0]))
                return;

            char input = key[0];
            int currentIndex = combo.SelectedIndex;

            // 現在以降から1周探索（cyclic）
            for (int i = 1; i <= combo.Items.Count; i++)
            {
                // The search wraps around from the current index. With 5 items and index 3 it
                // visits 4, 0, 1, 2 and then 3; with no selection (-1) it starts at 0.
                int idx = (currentIndex + i) % combo.Items.Count;

                if (combo.Items[idx] is PDFNET.ColorItem color &&
                    color.Name.StartsWith(input.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = idx;
                    break;
                }
            }

            // This runs for every letter key, even when no name matches, so the keystroke never
            // reaches the combo box.
            e.Handled = true; // 入力文字が combo に入らないように
        }

        private void textbox_FieldName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // ASCII以外をブロック
            e.Handled = !IsAsciiPrintable(e.Text);
        }

        // IME含む貼り付けのブロック
        private void textbox_FieldName_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string pasteText = e.DataObject.GetData(DataFormats.Text) as string;
                // Any character outside printable ASCII cancels the whole paste.
                if (!IsAsciiPrintable(pasteText))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                // A paste that offers no text format is cancelled.
                e.CancelCommand();
            }
        }



        private bool IsAsciiPrintable(string text)
        {
            foreach (char c in text)
            {
                // The allowed range is 0x21 to 0x7E, so spaces and control characters fail, while
                // an empty string passes.
                if (c < 0x21 || c > 0x7E) return false; // 印字可能な半角文字（スペース除く）以外
            }
            return true;
        }

        private void textbox_FieldName_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                // Space is blocked at the key level as well as by the text input check.
                e.Handled = true; // スペース入力を無効化
            }
        }

        private void textbox_issueCount_PreviewTextInput(object sender, TextCompositionEventArgs e)

        {
            // Every character must be a digit, so multi-character input with any non-digit is
            // rejected whole.
            e.Handled = !e.Text.All(char.IsDigit);

        }

        private void textbox_issueCount_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();

        }

        private void textbox_issueCount_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var textBox = sender as TextBox;
            if (!textBox.IsKeyboardFocusWithin)
            {
                // The first click into an unfocused box is swallowed and focus is set instead, so
                // the click can't place the caret and undo the select-all from GotFocus.
                e.Handled = true;   // 最初のクリックを抑止（全選択を維持）
                textBox.Focus();
            }
        }
    }
}
