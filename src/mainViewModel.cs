/*
 * Backs the main window of a WPF PDF editor: it holds the open document's page list, the stamp,
 * text and rectangle placement tables in dataSet1, favourite folders, and licence and encryption
 * settings. Most PDF work goes to an external worker process at Config.workerPath, started with a
 * verb such as merge, paging, stamp, imageonly, 2in1, gettext or gettagtext. Loading goes through
 * OnFilesDropped, which merges each input into the working PDF and then renders every page from
 * tempPdfPath_d. Saving goes either through saveZipFile, which writes a .pdfnet zip, or through
 * savePagesToPDF, which runs paging, then stamp, then optionally imageonly. IsFirstDrop decides
 * whether the next load clears the temp PDFs and starts a new document, so it must be set before
 * loading.
 */
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using UglyToad.PdfPig;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using TextBox = System.Windows.Controls.TextBox;
using Visibility = System.Windows.Visibility;
using Window = System.Windows.Window;

namespace PDFNET
{
    /// <summary>
    /// Callers must run the load methods (LoadFavoriteState, LoadStampsFromXML, LoadEncryptSetting,
    /// CheckLicense) themselves, because the constructor only creates the two commands.
    /// </summary>
    public class mainViewModel : ViewModelBase
    {
        // 公開プロパティ
        public WordsControlViewModel WordVM { get; set; } = new WordsControlViewModel();
        public TreeViewViewModel TreeVM { get; } = new TreeViewViewModel();
        public PageViewModel PageVM { get; } = new PageViewModel();
        private bool _bLicenseFree = true;
        /// <summary>
        /// The setter raises a change for both names because IsLicensed is computed from this flag
        /// and has no notification of its own; it also raises when the value is unchanged.
        /// </summary>
        public bool bFreeLicense
        {
            get => _bLicenseFree;
            set
            {
                _bLicenseFree = value;
                OnPropertyChanged(nameof(bFreeLicense));  // 内部ビルド用
                OnPropertyChanged(nameof(IsLicensed));    // 外部公開用
            }
        }
        /// <summary>
        /// RunMergeIntoTempPdf sends this value to the worker as the text "True" or "False".
        /// </summary>
        public bool IsLicensed => !bFreeLicense;
        /// <summary>
        /// When true, savePagesToPDF renders the stamped output to images and rebuilds the PDF from
        /// them, so the saved file has no selectable text.
        /// </summary>
        public bool RemoveTextLayer { get; set; }
            = false;
        private double _zoom = 1.0;
        public double PageScale { get; set; } = 1;
        private bool _isHistoryOpen;
        /// <summary>
        /// Holds bare file names, without the folder, of ocr_*.json files in the temp folder; it is
        /// refilled each time the history panel opens.
        /// </summary>
        public ObservableCollection<string> HistoryFiles { get; } = new ObservableCollection<string>();
        private CanvasMode _currentMode;

        /// <summary>
        /// The setter raises a change only when the new value differs, so setting the same zoom
        /// again does not trigger a re-layout.
        /// </summary>
        public double Zoom
        {
            get => _zoom;
            set
            {
                if (_zoom != value)
                {
                    _zoom = value;
                    OnPropertyChanged(nameof(Zoom));
                }
            }
        }
        public bool IsHistoryOpen
        {
            get => _isHistoryOpen;
            set
            {
                // The list is reloaded only when SetProperty reports a change and the new value is
                // true; closing the panel leaves the old entries in place.
                if (SetProperty(ref _isHistoryOpen, value))
                {
                    if (value)
                        LoadHistoryFiles();
                }
            }
        }
        /// <summary>
        /// Unlike Zoom, this setter raises a change even when the mode is unchanged.
        /// </summary>
        public CanvasMode CurrentMode
        {
            get => _currentMode;
            set { _currentMode = value; OnPropertyChanged(nameof(CurrentMode)); }
        }
        /// <summary>
        /// After LoadEncryptSetting returns, the list holds at least five entries; until then it is
        /// null.
        /// </summary>
        public List<PdfEncryptionSettings> settingsList;
        /// <summary>
        /// The file holds JSON protected with Windows DPAPI for the current user, so it can be read
        /// back only under the same Windows account.
        /// </summary>
        string EncryptSettingPath = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "PDFNET_Encrypt_settings.json");
        public mainViewModel()
        {
            AddDirectoryCommand = new RelayCommand(AddDirectory);
            RemoveFavoriteCommand = new RelayCommand<string>(RemoveFavorite);
        }
        /// <summary>
        /// Forces IsFirstDrop to true, so the chosen path replaces the open document instead of
        /// being appended; PageVM.SetPages returns the value stored as the working PDF's highest
        /// page number.
        /// </summary>
        public async Task HandlePathSelected(string path)
        {
            var pages = await HandleSelectedPathAsync(path);
            tempPDFMAXPageNumber = PageVM.SetPages(pages);
        }
        private async Task<List<PageInfo>> HandleSelectedPathAsync(string path)
        {
            PageVM.CurrentPath = path;
            IsFirstDrop = true;
            return await OnFilesDropped(new[] { path });
        }
        public void LoadEncryptSetting()
        {
            string json = "";
            if (File.Exists(EncryptSettingPath))
            {
                byte[] encrypted = File.ReadAllBytes(EncryptSettingPath);
                // Unprotect throws when the bytes were not protected under this user, for example
                // a file copied from another account; this method has no catch, so the exception
                // reaches the caller.
                byte[] decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                json = Encoding.UTF8.GetString(decrypted);

                // JSON → List
                settingsList =  JsonConvert.DeserializeObject<List<PdfEncryptionSettings>>(json) ?? new List<PdfEncryptionSettings>();
            }
            else
            {
                settingsList = new List<PdfEncryptionSettings>();
            }
            // Pads to five slots with default settings: a file holding 2 entries gives 2 loaded
            // plus 3 default; a file holding more than five keeps them all.
            while(settingsList.Count < 5)
            {
                settingsList.Add(new PdfEncryptionSettings());
            }
        }
        void LoadHistoryFiles()
        {
            // Every path shares the temp-folder prefix, so sorting the full path descending
            // amounts to sorting by file name descending.
            var files = Directory
                .GetFiles(Path.GetTempPath(), "ocr_*.json")
                .OrderByDescending(f => f);
            HistoryFiles.Clear();
            foreach (var file in files)
                HistoryFiles.Add(Path.GetFileName(file));
        }
        private string _windowTitle = "PDF.NET";
        public string WindowTitle
        {
            get => _windowTitle;
            set
            {
                if (_windowTitle != value)
                {
                    _windowTitle = value;
                    OnPropertyChanged(nameof(WindowTitle));
                }
            }
        }
        /// <summary>
        /// Overwrites favoriteFilePath with the whole favourite list and the current selection;
        /// AddDirectory and RemoveFavorite change only memory, so this call is what persists their
        /// changes.
        /// </summary>
        public void SaveFavoriteState()
        {
            var state = new FavoriteDirectoryState
            {
                FavoriteDirectories = FavoriteDirectories.ToList(),
                SelectedDirectory = SelectedDirectory
            };
            var json = JsonConvert.SerializeObject(state, Formatting.Indented);
            File.WriteAllText(favoriteFilePath, json);
        }

        // ---------------------------------------------------------
        public void LoadFavoriteState(bool SelectDirectory = true)
        {
            FavoriteDirectoryState state = null;
            FavoriteDirectories.Clear();

            if (File.Exists(favoriteFilePath))
            {
                try
                {
                    var json = File.ReadAllText(favoriteFilePath);
                    state = JsonConvert.DeserializeObject<FavoriteDirectoryState>(json);

                    if (state != null)
                    {
                        foreach (var dir in state.FavoriteDirectories)
                            FavoriteDirectories.Add(dir);
                    }
                }
                catch
                {
                    // 失敗時は fallback（空）
                }
            }

            // 最低1件は必要なので追加
            if (FavoriteDirectories.Count == 0)
                FavoriteDirectories.Add("Favorite Folders");

            // When a saved state exists, its selection is restored as stored, without checking
            // that it is still in the list; otherwise the first entry is chosen.
            if (SelectDirectory && state != null)
            {
                // 前回の選択項目を復元
                SelectedDirectory = state.SelectedDirectory;
            }   else
            {
                SelectedDirectory = FavoriteDirectories[0];
            }
        }

        /// <summary>
        /// Returns false for null or blank input, for characters that Path rejects, for a file that
        /// does not exist, and for any exception; only an existing file gives true.
        /// </summary>
        public bool IsValidFilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                char[] invalidChars = Path.GetInvalidPathChars();
                if (path.IndexOfAny(invalidChars) >= 0) return false;
                return File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Searches all three placement tables for the ID and moves the first matching row in each
        /// table. bEdited is set only when at least one row matched, so an unknown ID changes
        /// nothing.
        /// </summary>
        public void UpdatePlacementTable(string ID, double X, double Y)
        {
            var stampRow = dataSet1.DataTableStampPlacement
                .AsEnumerable()
                .FirstOrDefault(r => r.Field<string>("ID") == ID);
            if (stampRow != null)
            {
                stampRow["Left"] = X;
                stampRow["Top"] = Y;
                bEdited = true;
            }

            var textRow = dataSet1.DataTableTextPlacement
                .AsEnumerable()
                .FirstOrDefault(r => r.Field<string>("ID") == ID);
            if (textRow != null)
            {
                textRow["Left"] = X;
                textRow["Top"] = Y;
                bEdited = true;
            }

            var rectRow = dataSet1.DataTableRectPlacement
                .AsEnumerable()
                .FirstOrDefault(r => r.Field<string>("ID") == ID);
            if (rectRow != null)
            {
                rectRow["Left"] = X;
                rectRow["Top"] = Y;
                bEdited = true;
            }
        }
        
        // プライベートフィールド
        private bool _isLoading;
        /// <summary>
        /// Kept in step by the IsLoading setter, so a binding can use either the bool or this
        /// Visibility.
        /// </summary>
        private Visibility _isLoadingVisibility = Visibility.Collapsed;

        private string _selectedStampPath;
        private int _pageNumber;
        private ImageSource _pageImage;
        private string _firstFileName;
        private bool _bEdited;
        private int _tempPDFMAXPageNumber = 0;

        // プロパティ
        public int ProgressValue { get; set; }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged(nameof(IsLoading));
                    IsLoadingVisibility = value ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        public Visibility IsLoadingVisibility
        {
            get => _isLoadingVisibility;
            set
            {
                if (_isLoadingVisibility != value)
                {
                    _isLoadingVisibility = value;
                    OnPropertyChanged(nameof(IsLoadingVisibility));
                }
            }
        }

        /// <summary>
        /// This collection is separate from PageVM.PdfPages; only UpdatePageNumbers uses it, while
        /// loading, deleting and saving all work on PageVM.PdfPages.
        /// </summary>
        public ObservableCollection<PageInfo> PdfPages { get; } = new ObservableCollection<PageInfo>();

        public ObservableCollection<string> FavoriteDirectories { get; } = new ObservableCollection<string>();
        public string SelectedStampPath
        {
            get => _selectedStampPath;
            set
            {
                if (_selectedStampPath != value)
                {
                    _selectedStampPath = value;
                    OnPropertyChanged(nameof(SelectedStampPath));
                }
            }
        }

        // メソッド
        public void LoadStampsFromXML()
        {
            dataSet1.DataTableStamp.Clear();
            try
            {
                dataSet1.DataTableStamp.ReadXml(configfile);
            }
            catch
            {
            }
        }

        public DataSet1 dataSet1 = new DataSet1();
        string configfile = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "epdfstamp.xml");

        /// <summary>
        /// The defaults are A4 in PDF points (1 pt = 1/72 inch). On a first drop the temp PDFs are
        /// cleared and the document is named with a free "_blank.pdf" name on the Desktop, which
        /// saveZipFile later uses as its base.
        /// </summary>
        public void MakeBrankPage(string papersize = "A4",double WidthPt=595, double HeightPt=842)
        {
            LoadingWindow loadingWindow = new LoadingWindow();
            loadingWindow.Owner = Application.Current.MainWindow;
            loadingWindow.Title = "作成中";
            loadingWindow.textblock_msg.Text = "作成中です。しばらくお待ちください...";
            loadingWindow.Show();

            if (IsFirstDrop)
            {
                deleteTempPDFFile();
                FirstFileName = GetUniqueFilePath(System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), "_blank.pdf"));
            }
            // PdfPigで白紙ページ生成
            WorkerResult result = PageVM.MakeBlankPageFromWorker(papersize, WidthPt, HeightPt);
            if (result != null)
            {
                int dpi = 150;
                // The cast applies before the multiplication, so the size is computed in integers
                // and truncates: 595 × 150 / 72 = 1239.58 becomes 1239 px, and 842 gives 1754 px.
                var bitmap = new RenderTargetBitmap(
                    (int)result.PageInfo[0].WidthPt * dpi / 72,
                    (int)result.PageInfo[0].HeightPt * dpi / 72,
                    dpi, dpi,
                    PixelFormats.Pbgra32);
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    // bitmap.Width is in device-independent units (1239 px at 150 dpi is about 793
                    // units), which is the space the visual draws in, so the white rectangle fills
                    // the whole bitmap.
                    dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, bitmap.Width, bitmap.Height));
                }
                bitmap.Render(dv);


                PageInfo page = result.PageInfo[0];
                page.PageImage = bitmap;

                PageVM.PdfPages.Add(page);
                PageVM.UpdatePageNumbers(); // PageNumber は作業PDF上の番号なので表示位置に振り直す
                // Each blank page adds one page to the working PDF, so the page count grows by
                // one.
                tempPDFMAXPageNumber++;
                IsFirstDrop = false;
                bEdited = true;
            }
            loadingWindow.Close();
        }

        /// <summary>
        /// Appends (1), (2) and so on until the name is free. For example, if "_blank.pdf" and
        /// "_blank(1).pdf" both exist, the result is "_blank(2).pdf". An unused base path is
        /// returned unchanged.
        /// </summary>
        public string GetUniqueFilePath(string basePath)
        {
            string dir = Path.GetDirectoryName(basePath);
            string name = Path.GetFileNameWithoutExtension(basePath);
            string ext = Path.GetExtension(basePath);
            string candidate = basePath;
            int count = 1;

            while (File.Exists(candidate))
            {
                candidate = Path.Combine(dir, $"{name}({count}){ext}");
                count++;
            }

            return candidate;
        }

        /// <summary>
        /// Page is read as Int16, which matches the short value written for the Page column
        /// elsewhere in this file. The matching rows are copied to a list before deleting, so that
        /// the table is not changed while it is being enumerated.
        /// </summary>
        public void DeleteStampPlacementRows(int pageNumber)
        {
            if (dataSet1.DataTableStampPlacement == null) return;

            var deleteTargets = dataSet1.DataTableStampPlacement
                .AsEnumerable()
                .Where(r => r.Field<Int16>("Page") == pageNumber)
                .ToList();

            foreach (var row in deleteTargets)
            {
                row.Delete();
            }

            // AcceptChanges removes rows marked Deleted for good, so later Page lookups and the
            // XML written for the worker no longer see them.
            dataSet1.DataTableStampPlacement.AcceptChanges();

            var deleteTargetsText = dataSet1.DataTableTextPlacement
                .AsEnumerable()
                .Where(r => r.Field<Int16>("Page") == pageNumber)
                .ToList();

            foreach (var row in deleteTargetsText)
            {
                row.Delete();
            }

            dataSet1.DataTableTextPlacement.AcceptChanges();

            var deleteTargetsRect = dataSet1.DataTableRectPlacement
                .AsEnumerable()
                .Where(r => r.Field<Int16>("Page") == pageNumber)
                .ToList();

            foreach (var row in deleteTargetsRect)
            {
                row.Delete();
            }

            dataSet1.DataTableRectPlacement.AcceptChanges();
        }

        /// <summary>
        /// The extra raise notifies bindings even when the same path is chosen again, because the
        /// setter stays silent when the value is unchanged.
        /// </summary>
        public void SelectStamp(string path)
        {
            SelectedStampPath = path;
            OnPropertyChanged(nameof(SelectedStampPath));
        }

        public int PageNumber
        {
            get => _pageNumber;
            set
            {
                _pageNumber = value;
                OnPropertyChanged(nameof(PageNumber));
            }
        }

        public ImageSource PageImage
        {
            get => _pageImage;
            set
            {
                _pageImage = value;
                OnPropertyChanged(nameof(PageImage));
            }
        }
        /// <summary>
        /// Renumbers from 1 in collection order; for example, after a move the pages read 1, 2, 3
        /// again whatever their earlier numbers were.
        /// </summary>
        private void UpdatePageNumbers()
        {
            for (int i = 0; i < PdfPages.Count; i++)
            {
                PdfPages[i].PageNumber = i + 1;
            }
        }
        //DLL呼び出し 
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        public event Action<string> RequestTitleChange; // タイトル変更用のイベント
        public void SetFirstFileName(string value)
        {
            FirstFileName = value;
        }
        /// <summary>
        /// Serves as the base for the .pdfnet save path and is stored as OriginalPdfPath in
        /// meta.json, so it has to hold a full path before saveZipFile runs.
        /// </summary>
        public string FirstFileName {
            get=> _firstFileName;
            set
            {
                _firstFileName = value;
                OnPropertyChanged(nameof(FirstFileName));
            }
        }

        // ビュアー表示に関する変数
        public bool bEdited
        {
            get => _bEdited;
            set
            {
                if (_bEdited != value)
                {
                    _bEdited = value;
                    OnPropertyChanged(nameof(bEdited));
                }
            }
        }

        /// <summary>
        /// True means the next load starts a new document: the temp PDFs are deleted and
        /// FirstFileName is taken from the loaded source. It becomes false once a load succeeds.
        /// </summary>
        private bool _isFirstDrop = true;
        public bool IsFirstDrop { 
            get => _isFirstDrop;
            set { _isFirstDrop = value;
                OnPropertyChanged(nameof(IsFirstDrop));
            }
         }
        /// <summary>
        /// These are fixed names in the shared temp folder. Pages are rendered from tempPdfPath_d
        /// after each merge, and the paging and save steps read from it too.
        /// </summary>
        public string tempPdfPath = Path.Combine(Path.GetTempPath(), "edit_temp.pdf");
        public string tempPdfPath_d = Path.Combine(Path.GetTempPath(), "edit_temp_d.pdf");
        /// <summary>
        /// Tracks the highest page number in the working PDF, which blank pages and 2in1 results
        /// raise; unlike the other properties, it raises no change notification.
        /// </summary>
        public int tempPDFMAXPageNumber { get => _tempPDFMAXPageNumber ;
            set { _tempPDFMAXPageNumber = value; }
        }

        /// <summary>
        /// Deletion errors, such as a file still held open, are ignored, so either file may survive
        /// this call.
        /// </summary>
        public void deleteTempPDFFile()
        {
            if (File.Exists(tempPdfPath))
            {
                try
                {
                    File.Delete(tempPdfPath);
                }
                catch { }
            }

            // 参考表示用tempPdfPath_d 削除
            if (File.Exists(tempPdfPath_d))
            {
                try
                {
                    File.Delete(tempPdfPath_d);
                }
                catch { }
            }
        }

        /// <summary>
        /// Resets the page list, the temp PDFs and all three placement tables. The stamp library
        /// table and FirstFileName are left as they are.
        /// </summary>
        public void NewDocument()
        {
            PageVM.PdfPages.Clear();
            deleteTempPDFFile();
            IsFirstDrop = true;
            bEdited = false;
            dataSet1.DataTableStampPlacement.Rows.Clear();
            dataSet1.DataTableTextPlacement.Rows.Clear();
            dataSet1.DataTableRectPlacement.Rows.Clear();
            WindowTitle="PDF.NET";
            _tempPDFMAXPageNumber = 0;
        }

        /// <summary>
        /// Merges each input into the working PDF, renders every page of tempPdfPath_d, and returns
        /// the full list of pages, not only the newly added ones. Paths that no longer exist are
        /// removed from the folder tree.
        /// </summary>
        public async Task<List<PageInfo>> OnFilesDropped(string[] files)
        {
            List<PageInfo> pages = new List<PageInfo>(); // 各ページ読込み用
            if (files == null) return pages;
            string SourceFileName = files[0];

            var MissingFiles = new List<string>();

            // Clearing the temp files only on a first drop is what makes later drops append to the
            // current document.
            if (IsFirstDrop) deleteTempPDFFile();
            foreach (var file in files)
            {
                if (file == "") continue;

                // A .pdfnet archive is processed only when it contains editing.pdf. readZip merges
                // dataset.xml into dataSet1 and returns the source path recorded in the archive,
                // which then becomes the document name.
                if (file.EndsWith(".pdfnet", StringComparison.OrdinalIgnoreCase))
                {
                    string zipPath = file;
                    string entryName = "editing.pdf";
                    using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                    {
                        //meta.json読込み後editing.pdfを展開
                        if (archive.GetEntry(entryName) != null)
                        {
                            string outputPdfPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
                            SourceFileName = readZip(zipPath, outputPdfPath); //dataset.xmlも読込み
                            RunMergeIntoTempPdf(outputPdfPath);
                        }
                    }
                }
                else if (File.Exists(file))
                {
                    // The merge result is not checked, so a failed or cancelled merge still leads
                    // to the reload from tempPdfPath_d below.
                    JumpList.AddToRecentCategory(file);
                    RunMergeIntoTempPdf(file);
                    // Only the first real PDF of a new document sets the name; each later PDF in
                    // the same or a later drop marks the document as edited.
                    if (IsFirstDrop)
                    {
                        IsFirstDrop = false;
                        FirstFileName = SourceFileName;
                    } else
                    {
                        bEdited = true;
                    }
                }
                else
                {
                    MissingFiles.Add(file); // 不存在
                }
            }
            if (File.Exists(tempPdfPath_d))
            {
                // Page rendering runs on a worker thread. Decoding the bytes into BitmapImage
                // happens back on the dispatcher thread.
                var rawPages = await Task.Run(() =>
                {
                    return PageVM.RunLoadPdfPagesRaw(tempPdfPath_d, "");
                });

                Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (var raw in rawPages)
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.StreamSource = new MemoryStream(raw.Bytes);
                        // OnLoad reads the whole stream during EndInit, and Freeze makes the image
                        // read-only, so it can be shared across threads without keeping the
                        // stream.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        bitmap.Freeze();

                        // PageNumber is the display position counted from 1, while
                        // OriginalPageNumber is the number the worker reported for that page.
                        pages.Add(new PageInfo
                        {
                            PageImage = bitmap,
                            PageNumber = pages.Count + 1,
                            OriginalPageNumber = raw.OriginalPageNumber,
                            Rotation = raw.Rotation,
                            HeightPt = raw.HeightPt,
                            WidthPt = raw.WidthPt
                        });
                    }
                });
                // An empty result means nothing usable was merged, so the temp PDFs are removed; a
                // non-empty result on a first drop sets the document name for the .pdfnet branch,
                // which does not set it itself.
                if (pages.Count == 0)
                {
                    try
                    {
                        deleteTempPDFFile();
                    }
                    catch
                    {
                    }
                } else if (IsFirstDrop)
                {
                    IsFirstDrop = false;
                    FirstFileName = SourceFileName;
                }
            }

            // Paths that were not found are removed from each top-level tree node that contains
            // them. Dispatcher.Invoke runs the removal on the UI thread that owns the tree
            // collections.
            foreach (var missing in MissingFiles)
            {
                foreach (var child in TreeVM.FolderTreeItems)
                {
                    if (ExistsInTree(child, missing))
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            RemoveNode(child, missing);
                        });
                    }
                }
            }

            return pages;
        }

        /// <summary>
        /// Depth-first search that includes the node itself and stops at the first exact match of
        /// FullPath.
        /// </summary>
        public bool ExistsInTree(TreeItem node, string fullPath)
        {
            if (node.FullPath == fullPath) return true;
            foreach (var child in node.AllChildren)
            {
                if (ExistsInTree(child, fullPath)) return true;
            }
            return false;
        }

        /// <summary>
        /// Only descendants are removed, never the node passed in. The return leaves only the
        /// current level, so matches in other branches visited by the loop can also be removed.
        /// </summary>
        private void RemoveNode(TreeItem node, string fullPath)
        {
            foreach (var child in node.AllChildren.ToList()) // ToList: 直接削除だとコレクションの列挙でエラーになる為
            {
                if (child.FullPath == fullPath)
                {
                    node.AllChildren.Remove(child);
                    return;
                }
                else
                {
                    RemoveNode(child, fullPath);
                }
            }
        }

        /// <summary>
        /// Exit code 0 returns true. Exit code 3 with no password opens a password prompt and
        /// retries once with the answer. An empty answer or a cancel returns false. Any other
        /// failure shows the worker's stderr, and start-up exceptions are reported and return
        /// false.
        /// </summary>
        public bool RunMergeIntoTempPdf(string inputPdf, string password = "")
        {
            try
            {
                bool islicence = IsLicensed;
                string  bFreeLicense = islicence.ToString();
                // The second argument joins the input path and the password with '?', for example
                // "D:\work\a.pdf?" when no password is given. The third is IsLicensed as "True" or
                // "False".
                using var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = Config.workerPath,                // 実行したいアプリケーション名
                    WorkingDirectory = Path.GetDirectoryName(Config.workerPath), // 参照DLLの場所を正しく設定
                    ArgumentList = { "merge", $"{inputPdf}?{password}", bFreeLicense },
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                // 両方のパイプを並行して読み、満杯になって Worker が止まらないようにする
                _ = proc.StandardOutput.ReadToEndAsync();
                var stderr = proc.StandardError.ReadToEndAsync();
                // WaitForExit blocks the calling thread, usually the UI thread, until the worker
                // ends.
                proc.WaitForExit();

                // When the retry gets exit code 3 again with a non-empty password, it falls
                // through to the failure message below instead of asking again.
                if (proc.ExitCode == 3 && password == "")
                {
                    string pw = Microsoft.VisualBasic.Interaction.InputBox(
                        "PDF のパスワードを入力してください",
                        "パスワード保護された PDF",
                        "",
                        -1,
                        -1
                    );
                    if (!string.IsNullOrEmpty(pw))
                        return RunMergeIntoTempPdf(inputPdf, pw); // 再帰で再試行
                    return false;
                }
                if (proc.ExitCode == 0)
                {
                    return true;
                }
                else
                {
                    string err = stderr.Result;
                    MessageBox.Show("Merge failed:\n" + err);
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Worker 呼び出し中に例外が発生しました:\n{ex}");
                return false;
            }
        }

        // ファイル複数対応ページ一括保存
        public void saveZipFile()
        {
            //参照表示用ファイル
            var pageingfilepath = Path.Combine(Path.GetTempPath(), Path.GetFileName(FirstFileName));
            // Writes the pages in their on-screen order into a temp file named after
            // FirstFileName; that file becomes editing.pdf in the archive. Its result is not
            // checked.
            RunPagingWorker(tempPdfPath_d, pageingfilepath, PageVM.PdfPages.ToList());
            //DataSetをXML書込み
            var dataFilePath = Path.Combine(Path.GetTempPath(), $"dataset.xml");
            // IgnoreSchema writes only the data; readZip reads it back into the existing typed
            // tables of dataSet1.
            dataSet1.WriteXml(dataFilePath, XmlWriteMode.IgnoreSchema);

            var tempZipFileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
            using (var zip = ZipFile.Open(tempZipFileName, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(pageingfilepath, "editing.pdf");
                zip.CreateEntryFromFile(dataFilePath, "dataset.xml");

                // 必要に応じて他メタデータを meta.json に
                var meta = new Dictionary<string, string> {
                    { "OriginalPdfPath", FirstFileName }
                };
                using (var w = new StreamWriter(zip.CreateEntry("meta.json").Open()))
                {
                    string json = JsonConvert.SerializeObject(meta, Newtonsoft.Json.Formatting.Indented);
                    w.Write(json);
                };
            }

            // The archive is saved next to the source with the extension changed, for example
            // D:\work\report.pdf becomes D:\work\report.pdfnet. An existing file is deleted first,
            // because File.Move here does not overwrite.
            string newpath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(FirstFileName),
                System.IO.Path.GetFileNameWithoutExtension(FirstFileName)) + ".pdfnet";
            if (File.Exists(newpath)) {
                File.Delete(newpath);
            }
            File.Move(tempZipFileName, newpath);

            // The shell refresh runs on a background thread after a 500 ms delay and is not
            // awaited, so this method returns before it happens.
            Task.Run(() => {
                Thread.Sleep(500);
                ShellRefresh.RefreshFolder(System.IO.Path.GetDirectoryName(FirstFileName));
            });
            bEdited = false;
        }

        //pdfnetファイルを読出し、Viewer表示
        public string readZip(string filename_pdfnet, string outputPdfPath)
        {
            string OriginalPdfPath = "";
            using (var archive = ZipFile.Open(filename_pdfnet, ZipArchiveMode.Read))
            {
                using (var m = archive.GetEntry("meta.json")!.Open())
                using (var r = new StreamReader(m))
                {
                    var meta = JsonConvert.DeserializeObject<Dictionary<string, string>>(r.ReadToEnd());
                    // 元ファイル名のみ採用し、pdfnetファイルと同じフォルダを基準にする
                    OriginalPdfPath = Path.Combine(
                        Path.GetDirectoryName(filename_pdfnet) ?? "",
                        Path.GetFileName(meta!["OriginalPdfPath"] ?? ""));
                }
                using (var dataStream = archive.GetEntry("dataset.xml")!.Open())
                {
                    // DataSet.ReadXml adds the stored rows to the current tables; it does not
                    // replace them, so callers that need a clean set clear the tables first, as
                    // NewDocument does.
                    dataSet1.ReadXml(dataStream);  // XMLをDataSetに変換する
                }
                using (var s = archive.GetEntry("editing.pdf")!.Open())
                using (var fs = new FileStream(outputPdfPath, FileMode.Create, FileAccess.Write))
                {
                    s.CopyTo(fs);
                }
                return OriginalPdfPath;
            }
        }
        /// <summary>
        /// The per-PC licence file is used before the general one, and deleteWaterMark is called
        /// once for each line. The checks are async void, so this method returns before
        /// bFreeLicense is updated; with no licence file the free mode is set at once.
        /// </summary>
        public void CheckLicense()
        {
            if (File.Exists(Config.pclicense_path))
            {
                using (StreamReader sr = new StreamReader(Config.pclicense_path, true))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        deleteWaterMark(line);
                    }
                }
            }
            else if (File.Exists(Config.license_path))
            {
                using (StreamReader sr = new StreamReader(Config.license_path, true))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        deleteWaterMark(line);
                    }
                }
            }
            else
            {
                bFreeLicense = true;
            }
        }
        /// <summary>
        /// The id sent is the first line of whichever licence file exists, and the PC name is
        /// Environment.MachineName; both are URL-escaped into the query.
        /// </summary>
        private async void deleteWaterMark(string encryptedcode)
        {
            string id = "";
            string com = Environment.MachineName;

            if (File.Exists(Config.pclicense_path))
            {
                using (StreamReader sr = new StreamReader(Config.pclicense_path, true))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        id = line;
                        break;
                    }
                }
            }
            else if (File.Exists(Config.license_path))
            {
                using (StreamReader sr = new StreamReader(Config.license_path, true))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        id = line;
                        break;
                    }
                }
            }

            try
            {
                var iHttpClient = new HttpClient();
                // PHP側で id/pcname を取得するためクエリパラメータで送れる
                string url = $"https://license.example/checklicense.php"
                             + $"?id={Uri.EscapeDataString(id)}"
                             + $"&pcname={Uri.EscapeDataString(com)}";
                string json = await iHttpClient.GetStringAsync(url);

                var result = JsonConvert.DeserializeObject<LicenseResponse>(json);

                // A success value of exactly true switches to licensed; false or null switches to
                // free. A network error, bad JSON or a null response is caught and shown, and
                // bFreeLicense keeps its current value.
                if (result.success == true)
                {
                    bFreeLicense = false;  // ウォーターマーク削除
                }
                else
                {
                    bFreeLicense = true; // ウォーターマーク追加
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                MessageBox.Show("ライセンスチェックに失敗しました");
            }
        }

        /// <summary>
        /// Swaps page numbers between two pages in all three placement tables. With Source 3 and
        /// Dist 1, rows on page 3 move to 1 and rows on page 1 move to 3. Dist 0 deletes the rows
        /// on the source page.
        /// </summary>
        public void DataTableStampPlacementRefresh(int SourcePageNumber, int DistPageNumber)
        {
            // stampplacement
            foreach (DataRow dataRow in dataSet1.DataTableStampPlacement.Rows)
            {
                int Page = Convert.ToInt32(dataRow["Page"]);
                if ( Page == SourcePageNumber)
                {
                    if (DistPageNumber == 0)
                    {
                        dataRow.Delete();
                        continue;
                    }
                    else
                    {
                        dataRow["Page"] = DistPageNumber;
                    }
                }
                else if ( Page == DistPageNumber)
                {
                    dataRow["Page"] = SourcePageNumber;
                    continue;
                }
            }
            // AcceptChanges commits the new page numbers and purges the rows marked Deleted before
            // the next table is processed.
            dataSet1.DataTableStampPlacement.AcceptChanges(); // 全体に変更を確定する

            // texplacement
            foreach (DataRow dataRow in dataSet1.DataTableTextPlacement.Rows)
            {
                int Page = Convert.ToInt32(dataRow["Page"]);
                if (Page == SourcePageNumber)
                {
                    if (DistPageNumber == 0)
                    {
                        dataRow.Delete();
                        continue;
                    }
                    else
                    {
                        dataRow["Page"] = DistPageNumber;
                    }
                }
                else if (Page == DistPageNumber)
                {
                    dataRow["Page"] = SourcePageNumber;
                    continue;
                }
            }
            dataSet1.DataTableTextPlacement.AcceptChanges(); // 全体に変更を確定する

            // rectplacement
            foreach (DataRow dataRow in dataSet1.DataTableRectPlacement.Rows)
            {
                int Page = Convert.ToInt32(dataRow["Page"]);
                if (Page == SourcePageNumber)
                {
                    if (DistPageNumber == 0)
                    {
                        dataRow.Delete();
                        continue;
                    }
                    else
                    {
                        dataRow["Page"] = DistPageNumber;
                    }
                }
                else if (Page == DistPageNumber)
                {
                    dataRow["Page"] = SourcePageNumber;
                    continue;
                }
            }
            dataSet1.DataTableRectPlacement.AcceptChanges(); // 全体に変更を確定する
        }
        /// <summary>
        /// First drops the placement rows of each selected page, then removes the pages, then
        /// renumbers. For example, deleting page 2 of 1, 2, 3 calls Refresh(1,1) and Refresh(3,2),
        /// which moves page 3's rows to page 2, whose rows are already gone.
        /// </summary>
        public void DeletePage(ObservableCollection<PageInfo> selectedPages)
        {
            if (selectedPages == null) return;
            foreach (PageInfo page in selectedPages) // スタンプplacementテーブルのページ削除
            {
                DeleteStampPlacementRows(page.PageNumber);
                // bEdited is set only when at least one page was selected.
                bEdited = true;
            }

            PageVM.DeleteSelectedPage();
            // スタンプplacementテーブルのページ指定順整理
            for (int i = 0; i < PageVM.PdfPages.Count; i++)
            {
                int Source = PageVM.PdfPages[i].PageNumber;
                DataTableStampPlacementRefresh(Source, (i + 1));
                PageVM.PdfPages[i].PageNumber = i + 1;
            }
        }
        /// <summary>
        /// The worker writes the combined page to outputpath. OnFilesDropped merges it into the
        /// working PDF and returns every page, so the last one is taken as the new page before the
        /// file is deleted.
        /// </summary>
        public async Task<bool> Run2in1(string sourceFilePath, int firstpage, int secoundpage, string outputpath)
        {
            LoadingWindow loadingWindow = new LoadingWindow();
            loadingWindow.Owner = Application.Current.MainWindow;
            loadingWindow.Title = "処理中";
            loadingWindow.textblock_msg.Text = "処理中です。しばらくお待ちください...";
            loadingWindow.Show();

            var psi = new ProcessStartInfo
            {
                FileName = Config.workerPath,
                ArgumentList = { "2in1", sourceFilePath, firstpage.ToString(), secoundpage.ToString(), outputpath },
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };

            using var proc = Process.Start(psi);
            var stderr = proc.StandardError.ReadToEndAsync(); // 満杯で止まらないよう並行して読む
            proc.WaitForExit();

            if (File.Exists(outputpath))
            {
                PageInfo page;
                var pages = await OnFilesDropped(new[] { outputpath });
                page = pages[pages.Count-1];
                PageVM.PdfPages.Add(page);
                if (page.PageNumber > tempPDFMAXPageNumber)
                {
                    tempPDFMAXPageNumber = page.PageNumber;
                }
                File.Delete(outputpath);
            }
            
            loadingWindow.Close();
            // The exit code is examined only after the output file has been processed and the
            // loading window closed.
            if (proc.ExitCode != 0)
            {
                string err = stderr.Result;
                MessageBox.Show("PDFNETWorker failed: " + err);
                return false;
            }
            return true;
        }

        //テキストレイヤー取得
        public async Task<bool> RunGetText(string sourceFilePath, int pageNumber, string outputpath)
        {
            var psi = new ProcessStartInfo
            {
                FileName = Config.workerPath,
                ArgumentList = { "gettext", sourceFilePath, pageNumber.ToString(), outputpath },
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };

            using var proc = Process.Start(psi);
            var stderr = proc.StandardError.ReadToEndAsync(); // 満杯で止まらないよう並行して読む
            proc.WaitForExit();

            if (proc.ExitCode != 0)
            {
                string err = stderr.Result;
                MessageBox.Show("PDFNETWorker failed: " + err);
                return false;
            }
            return true;
        }

        //栞含むテキストレイヤー取得
        public async Task<bool> RunGetTagText(string sourceFilePath, string outputpath)
        {
            var psi = new ProcessStartInfo
            {
                FileName = Config.workerPath,
                ArgumentList = { "gettagtext", sourceFilePath, outputpath },
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };

            using var proc = Process.Start(psi);
            var stderr = proc.StandardError.ReadToEndAsync(); // 満杯で止まらないよう並行して読む
            proc.WaitForExit();

            if (proc.ExitCode != 0)
            {
                string err = stderr.Result;
                MessageBox.Show("PDFNETWorker failed: " + err);
                return false;
            }
            return true;
        }
        /// <summary>
        /// The page list, with its order, rotation and original numbers, is passed to the worker as
        /// JSON in a temp file; this gives the worker the on-screen arrangement without a long
        /// command line.
        /// </summary>
        static bool RunPagingWorker(string src, string dest, List<PageInfo> pages)
        {
            string tmpJson = Path.GetTempFileName();
            File.WriteAllText(tmpJson, JsonConvert.SerializeObject(pages));
            var psi = new ProcessStartInfo
            {
                FileName = Config.workerPath,
                ArgumentList = { "paging", src, dest, tmpJson },
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using var p = Process.Start(psi);
            var stderr = p.StandardError.ReadToEndAsync(); // 満杯で止まらないよう並行して読む
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                var err = stderr.Result;
                MessageBox.Show("PDFNETWorker failed: " + err);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Runs paging into destFile + ".paging", updates the watermark rows, then stamps into
        /// destFile, going through an image-only rebuild when RemoveTextLayer is set. The early
        /// return for an empty document still closes the window in the finally block.
        /// </summary>
        public void savePagesToPDF(string destFile, string EncryptNo = "")
        {
            LoadingWindow loadingWindow = new LoadingWindow();
            loadingWindow.Owner = Application.Current.MainWindow;
            loadingWindow.Title = "書込み中";
            loadingWindow.textblock_msg.Text = "書込み中です。しばらくお待ちください...";
            loadingWindow.Show();

            try
            {
                if (PageVM.PdfPages.Count <= 0) return;
                string tempFile = destFile + ".paging";
                string srcfilename = tempPdfPath_d;

                if (tempFile == srcfilename) tempFile = tempFile + ".tmp";
                RunPagingWorker(srcfilename, tempFile, PageVM.PdfPages.ToList());

                // 編集中データが存在しなく、無料の場合コメント入れる
                for (int i=0; i< PageVM.PdfPages.Count;i++)
                {
                    bool isExist = dataSet1.DataTableTextPlacement.AsEnumerable().Any(r => r.Field<string>("ID") == ($"watermark_{i+1}"));
                    if (isExist == false && bFreeLicense == true)
                    {
                        // DataTableに行を追加する
                        PDFNET.DataSet1.DataTableTextPlacementRow dataRow = dataSet1.DataTableTextPlacement.NewDataTableTextPlacementRow();
                        dataRow.ID = $"watermark_{i + 1}";  // ID
                        dataRow.Left = 0.40f;  // margin left
                        dataRow.Top = 0.98f;   // margin top
                        dataRow.Style = 0;            // StaticText: 0
                        dataRow.Page = (short)(i + 1);  // この行が存在するページ
                        dataRow.URL = @"https://vendor.example/pdfnet";
                        dataRow.Text = "Generated with PDFNET Free Edition";     // Default text value
                        dataRow.Font = "Meiryo";       // Default font
                        dataRow.Size = 10;             // Default size
                        dataRow.ColorARGB = 13421772;  // fontcolor
                        dataRow.Width = 250.0;         // StaticText: Dummy value for consistency.
                        dataRow.Height = 20.0;         // StaticText: Dummy value for consistency
                        dataRow.Rotation = 0;          // Rotation angle: 0
                        dataRow.zindex = 0;            // zindex
                        dataSet1.DataTableTextPlacement.Rows.Add(dataRow);
                            continue ;
                    }else if( isExist == true && bFreeLicense == false) // ライセンスが有効な場合
                    {
                        foreach (var row in dataSet1.DataTableTextPlacement.AsEnumerable().Where(r => r.Field<string>("ID") == $"watermark_{i + 1}"))
                        {
                            row.Delete(); 
                        }
                        dataSet1.DataTableTextPlacement.AcceptChanges();
                    }
                }
                
                if (RemoveTextLayer)
                {
                    //標準保存
                    string embedpath = System.IO.Path.Combine(Path.GetTempPath(), "Embed");

                    // The stamped PDF goes to a fixed "Embed" file in the temp folder. It is then
                    // rendered to page images, and RunImageOnlyWorker builds destFile from those
                    // images alone.
                    RunEmbedStamp(tempFile, embedpath, EncryptNo); // MuPDFでテキストレイヤ注書込み
                    var pageraws = PageVM.RunLoadPdfPagesRaw(embedpath);
                    RunImageOnlyWorker(pageraws, destFile);
                }
                else
                {
                    RunEmbedStamp(tempFile, destFile, EncryptNo); // MuPDFでテキストレイヤ注書込み
                }
                if (destFile != tempFile) File.Delete(tempFile);
                // Folders inside the temp folder are not refreshed, so only saves to user folders
                // trigger the delayed shell refresh.
                if (Path.GetDirectoryName(destFile).StartsWith(Path.GetTempPath()) == false)
                {
                    Task.Run(() => {
                        Thread.Sleep(500);
                        ShellRefresh.RefreshFolder(Path.GetDirectoryName(destFile));
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("PDFの保存に失敗しました。\n" + ex.Message);
            }
            finally
            {
                loadingWindow.Close();
            }
        }

        /// <summary>
        /// Json.NET writes each page's byte arrays as base64 strings, so the temp list file holds
        /// every rendered image; the worker builds outputPdfPath from it.
        /// </summary>
        public bool RunImageOnlyWorker(List<PageRawInfo> pages, string outputPdfPath)
        {
            LoadingWindow loadingWindow = new LoadingWindow();
            loadingWindow.Owner = Application.Current.MainWindow;
            loadingWindow.Title = "書込中";
            loadingWindow.textblock_msg.Text = "書込み中です。しばらくお待ちください...";
            loadingWindow.Show();
            try
            {
                string ListPath = Path.GetTempFileName();
                File.WriteAllText(ListPath, JsonConvert.SerializeObject(pages));
                using var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = Config.workerPath,
                    ArgumentList = { "imageonly", ListPath, outputPdfPath },
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                // 両方のパイプを並行して読み、満杯になって Worker が止まらないようにする
                _ = proc.StandardOutput.ReadToEndAsync();
                var stderr = proc.StandardError.ReadToEndAsync();
                proc.WaitForExit();
                if (proc.ExitCode == 0)
                    return true;
                else
                {
                    string err = stderr.Result;
                    MessageBox.Show("PDFNETWorker failed:\n" + err);
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Worker 呼び出し中に例外が発生しました:\n{ex}");
                return false;
            }
            finally
            {
                loadingWindow.Close();
            }
        }

        /// <summary>
        /// Writes the whole dataSet1 with its schema to a temp XML file, so the worker gets the
        /// column types along with the placement rows. A null EncryptNo is sent as an empty
        /// argument.
        /// </summary>
        public bool RunEmbedStamp(string inputPdf, string outputPdf, string EncryptNo)
        {

            LoadingWindow loadingWindow = new LoadingWindow();
            loadingWindow.Owner = Application.Current.MainWindow;
            loadingWindow.Title = "Embed処理中";
            loadingWindow.textblock_msg.Text = "処理中です。しばらくお待ちください...";
            loadingWindow.Show();
            try
            {
                string tempXml = Path.GetTempFileName();
                dataSet1.WriteXml(tempXml, XmlWriteMode.WriteSchema);
                using var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = Config.workerPath,
                    ArgumentList = { "stamp", inputPdf, outputPdf, tempXml, EncryptNo ?? "" },
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                var stderr = proc.StandardError.ReadToEndAsync(); // 満杯で止まらないよう並行して読む
                // タイムアウト 30 秒 (30,000 ms) を設定して待つ
                try
                {
                    // A worker that runs longer than 30 seconds is killed and reported, and the
                    // method returns false without reading its exit code.
                    if (!proc.WaitForExit(30 * 1000))
                    {
                        // 30 秒経っても終わなかったら強制終了
                        try { proc.Kill(); } catch { }
                        MessageBox.Show("PDFNETWorker が応答しませんでした（タイムアウト）。\nPDF が壊れている可能性があります。\n注釈の文字数を減らして再保存してください");
                        return false;
                    }
                    if (proc.ExitCode == 0)
                        return true;
                    else
                    {
                        string err = stderr.Result;
                        MessageBox.Show("PDFNETWorker failed:\n" + err);
                        return false;
                    }
                }
                finally
                {
                    proc?.Dispose();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Worker 呼び出し中に例外が発生しました:\n{ex}");
                return false;
            }
            finally
            {
                loadingWindow.Close();
            }
        }
        /// <summary>
        /// Measures the whole text at the main window's DPI and divides by the number of
        /// '\n'-separated lines. For example, a height of 28 for "a\nb" gives 14. An empty string
        /// counts as one line.
        /// </summary>
        public double GetLineHeight(string text, string fontFamily, double fontSize)
        {
            var dpiScale = VisualTreeHelper.GetDpi(Application.Current.MainWindow);
            var formatted = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(new System.Windows.Media.FontFamily(fontFamily), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                fontSize,
                Brushes.Black,
                dpiScale.PixelsPerDip
            );
            return formatted.Height / text.Split('\n').Length;
        }

        private string _selectedDirectory;

        public string SelectedDirectory
        {
            get => _selectedDirectory;
            set
            {
                if (_selectedDirectory != value)
                {
                    _selectedDirectory = value;
                    OnPropertyChanged(nameof(SelectedDirectory));
                }
            }
        }

        public ICommand AddDirectoryCommand { get; }
        public ICommand RemoveFavoriteCommand { get; }

        /// <summary>
        /// The dialog opens in PageVM.CurrentPath when that folder exists. An exact duplicate shows
        /// a message and adds nothing; the change is kept in memory until SaveFavoriteState runs.
        /// </summary>
        private void AddDirectory()
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();

            // 初期フォルダを PageVM.CurrentPath に設定
            if (PageVM.CurrentPath != null && Directory.Exists(PageVM.CurrentPath))
            {
                dlg.SelectedPath = PageVM.CurrentPath;
            }

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                foreach (var item in FavoriteDirectories)
                {
                    if (item == dlg.SelectedPath)
                    {
                        MessageBox.Show("すでにツリーに存在するパスです。"); return;
                    }
                }
                if (!FavoriteDirectories.Contains(dlg.SelectedPath))
                    FavoriteDirectories.Add(dlg.SelectedPath);

                // The new folder is selected only when no path is current or the current path does
                // not contain it as text. With a current path of D:\work\a.pdf, choosing D:\work
                // leaves the selection unchanged.
                if (PageVM.CurrentPath == null || (PageVM.CurrentPath.Contains(dlg.SelectedPath)==false))
                { 
                    SelectedDirectory = dlg.SelectedPath;
                }
            }
        }

        /// <summary>
        /// When the removed folder was selected, the selection moves to the first remaining entry,
        /// or to null when the list is now empty; the placeholder is added back only by
        /// LoadFavoriteState.
        /// </summary>
        private void RemoveFavorite(string path)
        {
            if (path == null) return;

            if (path != null)
            {
                FavoriteDirectories.Remove(path);

                if (SelectedDirectory == path)
                    SelectedDirectory = FavoriteDirectories.FirstOrDefault();
            }
        }
        /// <summary>
        /// Static, so every instance reads and writes the same favourites file in My Documents.
        /// </summary>
        private static string favoriteFilePath =
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                "pdfnet_favorite.json"
            );
        /// <summary>
        /// CanExecute is always true. Execute calls the action only when the parameter is a T, so a
        /// null or wrongly typed parameter is ignored without an error.
        /// </summary>
        public class RelayCommand<T> : ICommand
        {
            private readonly Action<T> _execute;

            public RelayCommand(Action<T> execute)
            {
                _execute = execute;
            }

            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter)
            {
                if (parameter is T typed)
                    _execute(typed);
            }

            public event EventHandler CanExecuteChanged;
        }
    }
}
