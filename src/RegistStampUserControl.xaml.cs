/*
 * Lets the user manage the stamp list held by a StampListViewModel taken from DataContext: image
 * files dropped onto the list are added, the Delete key removes the selected stamp, and OK saves
 * and closes. DragOver allows a copy only when every dropped file has an accepted image extension,
 * while Drop checks each file separately and skips the others. The stamp table is written as XML
 * to the user's Documents folder only when the view model reports changes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PDFNET
{
    /// <summary>
    /// RegistStampUserControl.xaml の相互作用ロジック
    /// </summary>
    public partial class RegistStampUserControl : UserControl
    {
        public bool FreeLicense { get; set; } = false;

        public RegistStampUserControl()
        {
            InitializeComponent();
        }

        // リストビューにドロップされた画像ファイルを自動登録する
        private void StampListView_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var vm = DataContext as StampListViewModel;

                foreach (string file in files)
                {
                    // The extension is lower-cased so .PNG and .png match; files that no longer
                    // exist are skipped.
                    string ext = Path.GetExtension(file).ToLower();
                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif" || ext == ".emf" || ext == ".wmf")
                    {
                        if (File.Exists(file))
                        {
                            vm?.AddStampFromFile(file);
                        }
                    }
                }
            }
        }

        // ドロップ操作時のカーソル表示を変更
        private void StampListView_DragOver(object sender, DragEventArgs e)
        {
            // Starts from no drop, so drags without files, or with any unsupported file, show the
            // no-drop cursor.
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

                bool allowed = files.All(file =>
                {
                    string ext = Path.GetExtension(file).ToLower();
                    return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif" || ext == ".emf" || ext == ".wmf";
                });

                if (allowed)
                {
                    e.Effects = DragDropEffects.Copy;
                }
            }
            // Marked handled so the ListView's own drag handling does not reset Effects.
            e.Handled = true;
        }

        // スタンプ削除処理
        private void StampListView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete) // Deleteキーが押されたときのみ発動
            {
                var vm = DataContext as StampListViewModel;
                vm?.DeleteSelectedStamp();
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            StampListViewModel  vm = DataContext as StampListViewModel;

            if (vm?.IsModified == true)
            {
                try
                {
                    // スタンプテーブルを保存
                    string path = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "epdfstamp.xml");
                    vm.SaveToXml(path);
                }
                catch (Exception)
                {
                    MessageBox.Show("スタンプテーブルの保存に失敗しました");
                }
            }

            // The dialog still closes with DialogResult true when saving failed.
            Window? window = Window.GetWindow(this);
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }
    }
}
