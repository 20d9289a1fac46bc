/*
 * Holds the state of a PDF page-editing view: the ordered page list bound to the UI, the current
 * and selected pages, and a flag that records unsaved edits. Rotate, delete and move edits act on
 * PageInfo objects in PdfPages and set bEdited, and setting or moving pages renumbers them so
 * PageNumber matches list position. Page data comes from an external worker process at
 * Config.workerPath, whose JSON output is deserialized into PageRawInfo or WorkerResult objects.
 * Selection flows in from the page list control through SelectedPages and SelectedPageIndex, and
 * SelectedPageIndex keeps the 1-based CurrentPage in step.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace PDFNET
{
    public class PageViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<PageInfo> _selectedPages = new();
        public double PageScale { get; set; } = 1;
        private string? _currentPath;
        public string? CurrentPath
        {
            get => _currentPath;
            set { if (_currentPath != value) { _currentPath = value; OnPropertyChanged(); } }
        }

        // プロパティ：現在ページ
        private int? _currentPage; public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
    => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        private string tempPdfPath = Path.Combine(Path.GetTempPath(), "edit_temp.pdf");


        // プロパティ
        private int? _selectedPageIndex;

        private bool _isLoading;

        private PageInfo? _selectedPage;

        private int _pageNumber;
        public int PageNumber
        {
            get => _pageNumber;
            set
            {
                _pageNumber = value;
                OnPropertyChanged(nameof(PageNumber)); // ← ViewModel用
            }
        }
        private ImageSource? _pageImage;
        public ImageSource? PageImage
        {
            get => _pageImage;
            set
            {
                _pageImage = value;
                OnPropertyChanged(nameof(PageImage));  // ← ViewModel用
            }
        }

        /// <summary>
        /// Set by the rotate, delete and move operations to mark that the page list differs from
        /// what was loaded.
        /// </summary>
        public bool bEdited = false;

        /// <summary>
        /// Frees a GDI object handle such as an HBITMAP; GDI handles are unmanaged, so the garbage
        /// collector does not release them.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        // Pdfium メソッド
        internal static class Pdfium
        {
            /// <summary>
            /// Every handle these calls return is unmanaged: documents are closed with
            /// FPDF_CloseDocument, pages with FPDF_ClosePage and bitmaps with FPDFBitmap_Destroy,
            /// and pages are closed before their document.
            /// </summary>
            private const string DLL = "pdfium.dll";

            [DllImport(DLL)]
            public static extern IntPtr FPDF_LoadDocument(string file_path, string password);

            [DllImport(DLL)]
            public static extern int FPDF_GetPageCount(IntPtr document);

            [DllImport(DLL)]
            public static extern IntPtr FPDF_LoadPage(IntPtr document, int page_index);

            /// <summary>
            /// Width is in PDF points, 1/72 inch each, before any scaling to pixels.
            /// </summary>
            [DllImport(DLL)]
            public static extern double FPDF_GetPageWidth(IntPtr page);  // ← double!

            [DllImport(DLL)]
            public static extern double FPDF_GetPageHeight(IntPtr page);  // ← double!

            [DllImport(DLL)]
            public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);

            [DllImport(DLL)]
            public static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

            /// <summary>
            /// rotate takes quarter turns from 0 to 3, and flags takes an OR of RenderFlags values;
            /// the page is drawn into the given rectangle of the bitmap.
            /// </summary>
            [DllImport(DLL)]
            public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page,
                int start_x, int start_y, int size_x, int size_y, int rotate, int flags);

            [DllImport(DLL)]
            public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);

            /// <summary>
            /// Bytes per row of the bitmap buffer, which can be larger than width times 4, so rows
            /// must be addressed using the stride and not the width.
            /// </summary>
            [DllImport(DLL)]
            public static extern int FPDFBitmap_GetStride(IntPtr bitmap);

            [DllImport(DLL)]
            public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

            [DllImport(DLL)]
            public static extern void FPDF_ClosePage(IntPtr page);

            [DllImport(DLL)]
            public static extern void FPDF_CloseDocument(IntPtr document);
        }

        // Pdfium 描画フラグ
        [Flags]
        public enum RenderFlags : int
        {
            /// <summary>
            /// Bit values that are OR-ed together for the flags argument of FPDF_RenderPageBitmap,
            /// e.g. FPDF_ANNOT | FPDF_LCD_TEXT gives 3.
            /// </summary>
            FPDF_ANNOT = 1,
            FPDF_LCD_TEXT = 2,
            FPDF_NO_NATIVETEXT = 4,
            FPDF_GRAYSCALE = 8,
            FPDF_DEBUG_INFO = 128,
            FPDF_NO_CATCH = 256,
            FPDF_RENDER_LIMITEDIMAGECACHE = 512,
            FPDF_RENDER_FORCEHALFTONE = 1024,
            FPDF_PRINTING = 2048,
            FPDF_RENDER_NO_SMOOTHTEXT = 4096,
            FPDF_RENDER_NO_SMOOTHIMAGE = 8192,
            FPDF_RENDER_NO_SMOOTHPATH = 16384,
        }
    
        // CurrentPageプロパティ
        public int? CurrentPage
        {
            get => _currentPage;
            set
            {
                // The equality check means assigning the same value raises no notification.
                if (_currentPage != value)
                {
                    _currentPage = value;
                    OnPropertyChanged(nameof(CurrentPage));
                }
            }
        }

        public int? SelectedPageIndex
        {
            get => _selectedPageIndex;
            set
            {
                if (_selectedPageIndex != value)
                {
                    _selectedPageIndex = value;
                    OnPropertyChanged(nameof(SelectedPageIndex));
                    // Converts the 0-based list index into the 1-based page shown to the user:
                    // index 4 gives CurrentPage 5, and null clears CurrentPage.
                    CurrentPage = (value != null) ? value + 1 : null;
                }
            }
        }


        public int ProgressValue { get; set; } = 0;

        // ローディング状態
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged(nameof(IsLoading));
                }
            }
        }

        // 選択ページ
        public PageInfo? SelectedPage
        {
            get => _selectedPage;
            set
            {
                _selectedPage = value;
                OnPropertyChanged(nameof(SelectedPage));
            }
        }

        /// <summary>
        /// The page list control assigns a new collection on each selection change rather than
        /// editing this one, so code that keeps the old instance does not see later selections.
        /// </summary>
        public ObservableCollection<PageInfo> SelectedPages
        {
            get => _selectedPages;
            set
            {
                _selectedPages = value;
                OnPropertyChanged(nameof(SelectedPages));
            }
        }


        // 全ページ一覧
        public ObservableCollection<PageInfo> PdfPages { get; } = new();
        public ObservableCollection<TreeItem> FolderTreeItems { get; set; } = new();

        // 全ページセット
        public int SetPages(IEnumerable<PageInfo> pages)
        {
            // Returns the highest PageNumber among the incoming pages before UpdatePageNumbers
            // overwrites them with positions: input numbered 3, 7, 5 returns 7 and ends numbered
            // 1, 2, 3.
            int MaxPage = 0;
            PdfPages.Clear();

            foreach (var p in pages)
            {
                // PageInfo を直接追加
                PdfPages.Add(p);
                if (MaxPage < p.PageNumber) MaxPage = p.PageNumber;
            }
            UpdatePageNumbers();

            return MaxPage;
        }

        // 選択ページを90度回転
        public void RotateSelectedPage90()
        {
            // The modulo keeps Rotation in degrees from 0 to 270 as long as it starts at a
            // multiple of 90: 270 becomes 0.
            foreach (var selectedPage in SelectedPages)
            {
                bEdited = true;
                // 回転角度を+90度（度単位）
                selectedPage.Rotation = (selectedPage.Rotation + 90) % 360;
                // Notifies SelectedPage after each rotation so bindings that read the selected
                // page refresh.
                OnPropertyChanged(nameof(SelectedPage));
            }
        }

        // 選択ページを削除

        public void DeleteSelectedPage()
        {
            // Loops over a ToList snapshot because removing pages from the bound PdfPages can
            // change the list selection, which makes the control reassign SelectedPages while the
            // loop runs.
            if (SelectedPages != null && SelectedPages.Count > 0)
            {
                // 選択ページを削除
                foreach (var page in SelectedPages.ToList())
                {
                    PdfPages.Remove(page);
                }
            }

            // Marks the document edited even when nothing was selected, then clears both selection
            // properties so no removed page stays selected.
            bEdited = true;
            SelectedPages.Clear();
            SelectedPage = null; // 必要なら削除後に選択解除
        }

        // 選択ページを1つ上へ移動
        public void MovePageUp(int TargetPageIndex)
        {
            // Swaps the page with its predecessor and renumbers: moving index 2 puts that page at
            // index 1 with PageNumber 2. Index 0 and negative indexes do nothing.
            if (TargetPageIndex > 0) // 一番上ではない場合
            {
                PdfPages.Move(TargetPageIndex, TargetPageIndex - 1);
                UpdatePageNumbers();
                bEdited = true;
            }
        }

        // 選択ページを1つ下へ移動
        public void MovePageDown(int TargetPageIndex)
        {
            // An index of Count - 1 or more does nothing, so the last page cannot move past the
            // end.
            if (TargetPageIndex < PdfPages.Count - 1) // 一番下ではない場合
            {
                PdfPages.Move(TargetPageIndex, TargetPageIndex + 1);
                UpdatePageNumbers();
                bEdited = true;
            }
        }

        // ページ番号を再設定
        public void UpdatePageNumbers()
        {
            // PageNumber becomes the 1-based position in PdfPages.
            for (int i = 0; i < PdfPages.Count; i++)
            {
                PdfPages[i].PageNumber = i + 1;
            }
            // Selects the first page when nothing is selected, so a newly set or reordered list
            // has a selected page.
            if (SelectedPage == null && PdfPages.Count > 0)
            {
                SelectedPage = PdfPages[0];
            }
        }

        public event Action<string>? RequestTitleChange;
       

        // PDF から生の情報を取得（PDF名、ページ番号、幅、高さ）
        public List<PageRawInfo> RunLoadPdfPagesRaw(string inputPdf, string password = "")
        {
            // Returns an empty list when the worker fails, the password prompt is cancelled or an
            // exception occurs; failures other than cancellation are shown in a message box.
            List<PageRawInfo> info = new();

            try
            {
                // 一時的に使う json ファイル名
                string tempFolder = Path.GetTempPath();
                // A GUID file name keeps concurrent calls from reading each other's output; the
                // worker writes the page list there, and it is read back only after a zero exit
                // code.
                string tempJsonPath = Path.Combine(tempFolder,Guid.NewGuid().ToString() + ".json");

                // ArgumentList passes the command, the PDF path and password joined by '?', and
                // the JSON output path as separate arguments, so paths with spaces need no
                // quoting.
                var psi = new ProcessStartInfo
                {
                    FileName = Config.workerPath,
                    ArgumentList = { "pdf2png", $"{inputPdf}?{password}", tempJsonPath },
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using var proc = Process.Start(psi);
                // 標準エラーも並行して読み、どちらのパイプが満杯になっても Worker が止まらないようにする
                var stderrTask = proc.StandardError.ReadToEndAsync();
                // Standard output is read only to drain the pipe; its content is discarded.
                proc.StandardOutput.ReadToEnd();
                // Waiting comes after both pipes are being drained, so the worker cannot block on
                // a full pipe while this thread waits.
                proc.WaitForExit();

                if (proc.ExitCode == 0)
                {
                    string json = File.ReadAllText(tempJsonPath);
                    info = JsonConvert.DeserializeObject<List<PageRawInfo>>(json);
                }
                else if (proc.ExitCode == 3) // パスワードが必要な場合
                {
                    // The VB InputBox returns an empty string on Cancel, which this branch treats
                    // as giving up.
                    string inputPassword = Microsoft.VisualBasic.Interaction.InputBox(
                        "PDF のパスワードを入力してください",
                        "パスワード保護された PDF",
                        "",
                        -1, -1);

                    // Recursion retries with the typed password; each further exit code 3 prompts
                    // again, so the retries end only on another exit code or an empty answer.
                    if (!string.IsNullOrEmpty(inputPassword))
                    {
                        // 入力されたパスワードで再実行
                        return RunLoadPdfPagesRaw(inputPdf, inputPassword);
                    }
                    else
                    {
                        // キャンセル時は空リストを返す
                        return new List<PageRawInfo>();
                    }
                }
                else
                {
                    // Result blocks until the stderr read started earlier completes, which it can
                    // because the process has already exited.
                    string stderr = stderrTask.Result;
                    MessageBox.Show("PDFNETWorker failed:\n" + stderr);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Worker 呼び出し中に例外が発生しました:\n{ex}");
            }

            return info;
        }

        /// <summary>
        /// Passes the paper size string to the worker and reads its JSON result from standard
        /// output; unlike RunLoadPdfPagesRaw it throws on a non-zero exit instead of showing a
        /// message.
        /// </summary>
        public WorkerResult MakeBlankPageFromWorker(
            string papersize, double WidthPt, double HeightPt)
        {
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = Config.workerPath,
                ArgumentList = { "makeblankpage", papersize },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            // 標準エラーは並行して読む（順に読むと、先に満杯になった標準エラーで Worker が止まる）
            var stderrTask = proc.StandardError.ReadToEndAsync();
            string stdout = proc.StandardOutput.ReadToEnd();
            // Both streams are read to the end before WaitForExit, so the exit code is checked
            // only after all output is collected.
            string stderr = stderrTask.Result;
            proc.WaitForExit();

            if (proc.ExitCode != 0)
                throw new Exception($"Worker failed: {stderr}");

            return JsonConvert.DeserializeObject<WorkerResult>(stdout);
        }
    }
}
