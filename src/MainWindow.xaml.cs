/*
 * Hosts the main window, which shows a page image with text and stamp elements placed over it on
 * canvasOverlay. The constructor wires the tree, page list, keyboard and view-model events.
 * Picking a file or .pdfnet resets the overlay and loads it through the view model while a
 * progress window blocks input. EnableDrag attaches mouse handlers to each placed element, and
 * selectedElements and SelectedElement track the selection, shown by one SelectionAdorner per
 * element. A drag moves every selected element and saves each centre as a page fraction from 0 to
 * 1; double-clicking a TextBlock edits it through wordWindow.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using Newtonsoft.Json;
using PdfiumViewer;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Printing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Window = System.Windows.Window;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Rectangle = System.Windows.Shapes.Rectangle;
using MessageBox = System.Windows.MessageBox;
using Image = System.Windows.Controls.Image;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using UglyToad.PdfPig;

namespace PDFNET
{
  public partial class MainWindow : Window
  {
    private int zindex = 0;
    /// <summary>
    /// Created and started by StartLicenseTimer; the timer stops itself once the view model no
    /// longer reports a free licence.
    /// </summary>
    private DispatcherTimer _licenseTimer;

    public mainViewModel viewModel = new mainViewModel();

    /// <summary>
    /// user32 and gdi32 imports for reading an enhanced metafile from the clipboard and drawing it.
    /// OpenClipboard must succeed before GetClipboardData is called, and CloseClipboard must
    /// follow.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetClipboardData(uint format);

    /// <summary>
    /// Draws the metafile into the device context, stretched to fit lpRect.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern bool PlayEnhMetaFile(
        IntPtr hdc,
        IntPtr hemf,
        ref RECT lpRect);

    /// <summary>
    /// Same layout as the Win32 RECT (four 32-bit signed integers: left, top, right, bottom), so it
    /// can be passed by reference to GDI.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left, top, right, bottom;
    }

    /// <summary>
    /// Win32 SIZEL, a width and height pair embedded in ENHMETAHEADER.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SIZEL
    {
        public int cx, cy;
    }

    // Win32 の ENHMETAHEADER と同じ並び（GetEnhMetaFileHeader のバッファから読む）
    [StructLayout(LayoutKind.Sequential)]
    private struct ENHMETAHEADER
    {
        public uint iType, nSize;
        public RECT rclBounds, rclFrame;
        public uint dSignature, nVersion, nBytes, nRecords;
        public ushort nHandles, sReserved;
        public uint nDescription, offDescription, nPalEntries;
        public SIZEL szlDevice, szlMillimeters;
        public uint cbPixelFormat, offPixelFormat, bOpenGL;
        public SIZEL szlMicrometers;
    }

    // クリップボードフォーマット定数
    private const uint CF_ENHMETAFILE = 14;



    /// <summary>
    /// With a null file name this makes an in-memory copy of the metafile; the caller owns that
    /// handle and must release it with DeleteEnhMetaFile.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CopyEnhMetaFile(IntPtr hemfSrc, string? lpszFile);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteEnhMetaFile(IntPtr hemf);

    /// <summary>
    /// Called with lpData zero it returns the header size needed; called again with a buffer of
    /// that size it fills the buffer, which can then be read as ENHMETAHEADER.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern uint GetEnhMetaFileHeader(
    IntPtr hemf,
    uint cbBuffer,
    IntPtr lpData);

    /// <summary>
    /// A second binding to the same CopyEnhMetaFile and DeleteEnhMetaFile exports under other names
    /// with internal access, so other classes in the assembly can call them.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "CopyEnhMetaFile", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr CopyEnhancedMetaFile(IntPtr hemfSrc, string? lpszFile);

    [DllImport("gdi32.dll", EntryPoint = "DeleteEnhMetaFile")]
    internal static extern bool DeleteEnhancedMetaFile(IntPtr hemf);



    /// <summary>
    /// A fixed name in the user's temp folder, so every run of the window writes to and overwrites
    /// the same file.
    /// </summary>
    private string tempStampPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pdfnetclipboard.png");

    /// <summary>
    /// Elements in the current multi-selection; each should carry a SelectionAdorner, and a drag
    /// moves all of them together.
    /// </summary>
    List<FrameworkElement> selectedElements = new List<FrameworkElement>();

    List<Thumb> points = new List<Thumb>();
    List<Line> lines = new List<Line>();

    private AdornerLayer adornerLayer;
    private SelectionAdorner currentAdorner;

    private bool isMouseDown;
    private FrameworkElement clickedElement;
    /// <summary>
    /// The active element of the selection; ClearAllAdorners sets it back to null.
    /// </summary>
    private FrameworkElement SelectedElement;

    bool stampsLoaded = false; // true if stamps already loaded

    private FrameworkElement floatingStampText;
    private Image floatingStamp;
    private Point? dragStart = null;
    private double startOffsetX = 0;
    private double startOffsetY = 0;


    Point RectStartPoint;
    Rectangle tempRect = null;

    private ScaleMode currentScaleMode;
    private FileSystemWatcher _watcher;
    private CancellationTokenSource _debounceCts;
    private readonly object _debounceLock = new object();
    private DropTargetWindow _dropTarget;
    public WindowState _lastState;
    private double _droptargetTop;
    private double _droptargetLeft;
    private double selectScale;
    private bool manipulationOccurred;
    private CancellationTokenSource _cts;
    private string strMani = "";
    public string startupFile = "";
    private string _searchText = "";
    private List<SearchHit> AllHits = new List<SearchHit>();
    private Dictionary<int, List<SearchHit>> HitsByPage = new Dictionary<int, List<SearchHit>>();

    /// <summary>
    /// Wires the tree, page list, key and view-model events before DataContext is set; selecting an
    /// item in the page list recomputes the page scale.
    /// </summary>
    public MainWindow()
    {
      InitializeComponent();

      // TreeViewのPathSelectedイベントをMainWindowのメソッドに接続
      usercontrol_treeview.PathSelected += OnTreePathSelected;
      usercontrol_treeview.EditPdfNetRequested += OnEditPdfNetRequested;

      viewModel.PropertyChanged += ViewModel_PropertyChanged;

      this.PreviewKeyDown += MainWindow_PreviewKeyDown;
      this.PreviewKeyUp += MainWindow_PreviewKeyUp;

      //treeview
      this.usercontrol_treeview.DataContext = viewModel.TreeVM;

      //pagelist
      this.pagelistview_usercontrol.DataContext = viewModel.PageVM;
      this.pagelistview_usercontrol.ItemSelected += (item) => this.UpdatePageScale();

      //データバインド
      DataContext = viewModel;

      //ファイルスタートアップ時に、起動ファイルが決定したらtitleを更新する
      viewModel.PropertyChanged += (s, e) =>
      {
        // Only FirstFileName changes retitle the window. If GetFileName throws on an invalid path,
        // a message is shown and the title is set to an empty string. The title is assigned
        // through the application dispatcher because the change may be raised off the UI thread.
        if (e.PropertyName == nameof(viewModel.FirstFileName))
        {
          string strFileName = "";
          try
          {
            strFileName = System.IO.Path.GetFileName(viewModel.FirstFileName);
          }
          catch (Exception ex)
          {
            MessageBox.Show("無効なパスです。FirstFileName : " + viewModel.FirstFileName + "\n" + ex.Message);
          }
          System.Windows.Application.Current.Dispatcher.Invoke(() =>
          {
            viewModel.WindowTitle = strFileName;
          });
        }
      };

    }

    /// <summary>
    /// Opening a .pdfnet from the tree first starts watching the folder that contains it, then
    /// loads it the same way as any tree selection.
    /// </summary>
    private void OnEditPdfNetRequested(TreeItem item)
    {
      OpenPdfNet(item.PdfNetPath);
    }

    private async void OpenPdfNet(string pdfnetPath)
    {
      //同一ディレクトリを監視する
      StartWatch(System.IO.Path.GetDirectoryName(pdfnetPath));

      OnTreePathSelected(pdfnetPath);

    }

    /// <summary>
    /// Shows a LoadingWindow and disables mainGrid. Each call must be paired with
    /// hideProgresswindow, which closes the window and re-enables input; otherwise the main grid
    /// stays disabled.
    /// </summary>
    private Window showProgresswindow(string title = "処理中", string message = "おまちください",Window ownerWindow = null)
    {
      //入力を不可にする
      mainGrid.IsEnabled = false;

      var loadingWindow = new LoadingWindow();
      if (ownerWindow != null)
      {
        loadingWindow.Owner = ownerWindow;
      }
      loadingWindow.Title = title;
      loadingWindow.textblock_msg.Text = message;
      loadingWindow.Show();
      return loadingWindow;

    }
    private void hideProgresswindow(Window progressWindow)
    {
      progressWindow.Close();

      //入力可にする
      mainGrid.IsEnabled = true;

    }

    private async void OnTreePathSelected(TreeItem item)
    {
      // ファイル行だけ開く（フォルダ行は開いている文書をそのままにする。.pdfnet だけの行はその .pdfnet を開く）
      if (!item.IsFile) return;
      OnTreePathSelected(item.FullPath);
    }
    /// <summary>
    /// Load sequence: show progress, remove every adorner and overlay child, reset the view model's
    /// document, then await HandlePathSelected. The finally block closes the progress window even
    /// when loading throws, and keyboard focus then returns to the tree control.
    /// </summary>
    private async void OnTreePathSelected(string path)
    {
      Window progressWindow = showProgresswindow(title: "読み込み中", message: "読み込み中です。しばらくお待ちください...", ownerWindow: this);

      ClearAllAdorners();
      this.canvasOverlay.Children.Clear();

      viewModel.NewDocument();

      try
      {
        await viewModel.HandlePathSelected(path);
      }
      catch (Exception ex)
      {
        MessageBox.Show("読み込み中にエラーが発生しました:\n" + ex.Message);
      }
      finally
      {
        hideProgresswindow(progressWindow);
      }
      Keyboard.Focus(usercontrol_treeview.TreeViewControl);

    }

    //treeview上でのディレクトリ選択で、バックグランドスレッドからの呼ばれる
    private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // HandleDirectorySelectionAsync is called without await, so this handler returns before that
      // work finishes.
      if (e.PropertyName == nameof(mainViewModel.SelectedDirectory))
      {
        HandleDirectorySelectionAsync(this.viewModel.SelectedDirectory);
      }
    }
    /// <summary>
    /// buttonOCR is enabled only while F5 or F6 is held down: this key-down preview enables it, and
    /// the matching key-up handler disables it again.
    /// </summary>
    private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
      if (e.Key == Key.F5 || e.Key == Key.F6)
      {
        buttonOCR.IsEnabled = true;
      }
    }
    private void MainWindow_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
      if (e.Key == Key.F5 || e.Key == Key.F6)
      {
        buttonOCR.IsEnabled = false;
      }
    }

    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so the handler can update the licence text
    /// directly; the timer stops after the first tick that finds bFreeLicense false.
    /// </summary>
    private void StartLicenseTimer()
    {
      _licenseTimer = new DispatcherTimer
      {
        Interval = TimeSpan.FromMinutes(10) // 10分間隔（適宜変更）
      };

      _licenseTimer.Tick += (s, e) =>
      {
        // Free扱いならスキャンしてライセンス付与を試す
        viewModel.CheckLicense();

        // UIに「無料版」か表示更新するためにバインディングのリフレッシュが必要なら
        this.RefreshLicenseText();

        // 無料版フラグがfalseならタイマー停止
        if (viewModel.bFreeLicense == false)
          _licenseTimer.Stop();
      };

      _licenseTimer.Start();
    }





    #region ドキュメント新規作成
    /// <summary>
    /// Acts only when the window's DataContext is a mainViewModel; newDocument itself works through
    /// the viewModel field.
    /// </summary>
    private void buttonNewDoc_Click(object sender, RoutedEventArgs e)
    {
      if (this.DataContext is mainViewModel vm)
      {
        newDocument();
      }

    }
    /// <summary>
    /// Clears the tree selection, the selection adorners and every overlay child before resetting
    /// the view model, so no element from the previous document stays on screen.
    /// </summary>
    private void newDocument()
    {
      this.usercontrol_treeview.SelectClear();

      ClearAllAdorners();
      this.canvasOverlay.Children.Clear();

      viewModel.NewDocument();


    }
    #endregion

    #region Select,DRAG&MOVE,NORESIZE
    //単体選択
    private void SelectElement(UIElement element = null)
    {
      // 事前に AdornerLayer を取得しておく
      this.adornerLayer = AdornerLayer.GetAdornerLayer(element);

      // 新しいAdornerを作成して AdornerLayerに追加
      if (this.adornerLayer != null)
      {
        // Adds an adorner without removing earlier ones or touching selectedElements, so callers
        // must clear first if only this element should look selected.
        this.currentAdorner = new SelectionAdorner(element);
        this.adornerLayer.Add(this.currentAdorner);
      }

      if (element != null)
      {
        // 選択中の要素として記録
        this.SelectedElement = (FrameworkElement)element;
      }
    }

    /// <summary>
    /// Afterwards selectedElements is empty, SelectedElement and currentAdorner are null, no
    /// overlay child has an adorner, and canvasHighlight is emptied as well.
    /// </summary>
    public void ClearAllAdorners()
    {
      // canvasOverlay配下にあるすべての要素のAdornerを削除
      foreach (UIElement element in this.canvasOverlay.Children)
      {
        AdornerLayer lyr = AdornerLayer.GetAdornerLayer(element);
        if (lyr != null)
        {
          Adorner[] adorners = lyr.GetAdorners(element);
          if (adorners != null)
          {
            foreach (Adorner adorner in adorners)
              lyr.Remove(adorner);
          }
        }
      }
      this.canvasHighlight.Children.Clear();
      this.selectedElements.Clear();
      this.SelectedElement = null;
      this.currentAdorner = null;  //明示的にnull

    }
    /// <summary>
    /// Removes only the adorners on SelectedElement; selectedElements and SelectedElement
    /// themselves are left as they are.
    /// </summary>
    private void ClearSelectElements()
    {
      if (this.SelectedElement != null)
      {
        AdornerLayer lyr = AdornerLayer.GetAdornerLayer(SelectedElement);
        if (lyr != null)
        {
          Adorner[] adorners = lyr.GetAdorners(SelectedElement);
          if (adorners != null)
          {
            foreach (Adorner adorner in adorners)
              lyr.Remove(adorner);
          }
        }
      }
    }

    /// <summary>
    /// e.Source equals the canvas only when the press lands on empty canvas rather than on a placed
    /// element, so clicking the background deselects everything.
    /// </summary>
    private void canvasOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
      if (e.Source == this.canvasOverlay)
      {
        ClearAllAdorners();
      }
    }

    /// <summary>
    /// Touch path for selection: with Ctrl held, fe is added to the selection and becomes the
    /// active element; otherwise it becomes the only selected element and takes keyboard focus.
    /// </summary>
    private void HandleElementSelect(FrameworkElement fe)
    {

      // Ctrlキーが押されている場合は追加
      if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
      {
        // AddToSelection はリストに無い要素にだけ枠を付けるので、リストに加える前に呼ぶ
        if (fe is FrameworkElement _fe)
        {
          this.AddToSelection(_fe);
        }

        // AddToSelection already added fe if it was new, so this check prevents a second entry.
        if (!this.selectedElements.Contains(fe))
          this.selectedElements.Add(fe);

        this.SelectedElement = fe;
      }
      else
      {
        // 単一選択
        this.selectedElements.Clear();
        this.selectedElements.Add(fe);

        this.SelectedElement = fe;
        FocusManager.SetFocusedElement(FocusManager.GetFocusScope(fe), fe);

        if (fe is FrameworkElement _fe2)
        {
          // SelectSingle empties the list again through ClearAllAdorners and re-adds fe, so the
          // list ends with exactly one entry and one adorner.
          this.SelectSingle(_fe2);
        }
        fe.Focus();
      }
    }

    /// <summary>
    /// Tag on the TextBlock holds the ID of its DataTableTextPlacement row. The dialog edits
    /// viewModel.WordVM, and the TextBlock and the row are updated only when ShowDialog returns
    /// true.
    /// </summary>
    private void HandleDoubleClick(FrameworkElement element)
    {
      TextBlock tb = (TextBlock)element;
      viewModel.WordVM.FreeLicense = viewModel.bFreeLicense;

      // UIからText等を取得
      string guid = tb.Tag.ToString();
      var placementRow = viewModel.dataSet1.DataTableTextPlacement.FirstOrDefault(r => r.ID == guid);

      viewModel.WordVM.IssueCount = 1; //issueCountはSolidColorBrushのToolipで使う、日本語版で未使用
      List<string> reservedFieldName = ReservedFieldNames(placementRow["FieldName"].ToString());

      var wordWin = new wordWindow(viewModel.WordVM, reservedFieldName, placementRow, "");
      if (wordWin.ShowDialog() == true)
      {
        // Packs the chosen colour as 0xRRGGBB with alpha dropped; for example, opaque red (ARGB
        // 0xFFFF0000) becomes 0xFF0000, or 16711680.
        int nRGB = System.Drawing.Color.FromArgb(viewModel.WordVM.SelectedColor.Brush.Color.A, viewModel.WordVM.SelectedColor.Brush.Color.R, viewModel.WordVM.SelectedColor.Brush.Color.G, viewModel.WordVM.SelectedColor.Brush.Color.B).ToArgb() & 0xFFFFFF;

        Brush _foregrundBrush = viewModel.WordVM.ForegroundBrush;
        Brush _backgroundBrush = Brushes.Transparent;

        double _opasity = 1;
        // Field names containing hidetext are drawn as a red box at 20% opacity, and their text is
        // made transparent.
        if (viewModel.WordVM.FieldName.Contains("hidetext"))
        {
          _foregrundBrush = new SolidColorBrush(Colors.Transparent);
          _backgroundBrush = new SolidColorBrush(Colors.Red);
          _opasity = 0.2;
        }
        else
        {
          _foregrundBrush = viewModel.WordVM.ForegroundBrush;
          _backgroundBrush = Brushes.Transparent;
          _opasity = 1d;
        }

        // WordVM.FontSize is in points, while WPF uses 1/96-inch units. For example, 12 pt gives
        // 12 * 96 / 72 = 16, and the line height set below becomes 16 * 1.2 = 19.2.
        double _fontSize = (viewModel.WordVM.FontSize * 96d / 72d);

        tb.Text = viewModel.WordVM.TextContent;
        tb.FontFamily = viewModel.WordVM.FontFamily;
        tb.FontSize = _fontSize;
        tb.Foreground = _foregrundBrush;
        tb.FontWeight = viewModel.WordVM.FontWeight;
        tb.FontStyle = viewModel.WordVM.FontStyle;
        tb.TextDecorations = viewModel.WordVM.TextBoxTextDecorations;
        tb.Background = _backgroundBrush;
        tb.LineHeight = (_fontSize * 1.20);
        tb.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        tb.Opacity = _opasity;

        // 対応するDataSet1行更新(ID検索)
        var row = viewModel.dataSet1.DataTableTextPlacement.AsEnumerable().FirstOrDefault(r => r.Field<string>("ID") == tb.Tag.ToString());
        // The row is looked up again by the Tag ID, and Size stores the point size, not the
        // converted WPF size.
        if (row != null)
        {
          row["FieldName"] = viewModel.WordVM.FieldName;

          // Style is a bit set with bold = 1, italic = 2 and underline = 4, so bold plus underline
          // stores 5.
          int nStyle = 0;
          if (viewModel.WordVM.IsBold) nStyle += 1;
          if (viewModel.WordVM.IsItalic) nStyle += 2;
          if (viewModel.WordVM.IsUnderline) nStyle += 4;

          row["Font"] = viewModel.WordVM.FontFamily;
          row["Size"] = viewModel.WordVM.FontSize;
          row["ColorARGB"] = nRGB;
          row["Text"] = viewModel.WordVM.TextContent;
          row["Style"] = nStyle;

          // Width and Height are taken from the TextBlock's current layout size.
          row["Width"] = tb.ActualWidth;
          row["Height"] = tb.ActualHeight;
          row["FieldName"] = viewModel.WordVM.FieldName;

          viewModel.bEdited = true;
        }
      }
    }



    /// <summary>
    /// 子要素をドラッグ中だったらtrueになるフラグ
    /// </summary>
    private bool isChildDragging = false;


    /// <summary>
    /// Adds select-and-drag handling to one placed element. Each element's lambdas capture their
    /// own start, which holds the last pointer position on canvasOverlay. isMouseDown and
    /// isChildDragging are window fields shared by every element, so one drag is tracked at a time.
    /// </summary>
    private void EnableDrag(UIElement element)
    {
      Point start = new Point(0, 0);

      element.MouseLeftButtonDown += (s, e) =>
      {

        // A double click on a TextBlock opens the editor and returns before mouse capture, so no
        // drag can start from it.
        FrameworkElement fe = (FrameworkElement)s;

        // ダブルクリック時の特別処理
        if (e.ClickCount == 2 && fe is TextBlock)
        {
          HandleDoubleClick(fe);  // ここで任意のダイアログを表示する関数を呼ぶ
          e.Handled = true;
          return;
        }

        // 普段の処理
        this.clickedElement = fe;
        this.isMouseDown = true;
        start = e.GetPosition(canvasOverlay);
        // Capturing the mouse keeps MouseMove and MouseLeftButtonUp coming to this element even if
        // the pointer leaves it during a fast drag.
        element.CaptureMouse();
        e.Handled = true;
      };

      element.MouseMove += (s, e) =>
      {
        if (!this.isMouseDown)
          return;

        // While dragging, start is moved to cur on every move, so dx and dy are the step since the
        // previous move, not the distance from the press point.
        Point cur = e.GetPosition(canvasOverlay);
        double dx = cur.X - start.X;
        double dy = cur.Y - start.Y;

        // 1) ドラッグ開始を検知して isChildDragging を初めてtrueにする
        if (!isChildDragging)
        {
          // そこそこ動いていれば「ドラッグ開始」とみなす例
          if (Math.Abs(dx) > 3 || Math.Abs(dy) > 3)
          {
            // Movement of more than 3 units on either axis starts the drag, so small jitter during
            // a click still counts as a click. The clicked element is added to the selection so
            // that it moves with the others.
            isChildDragging = true;

            this.AddToSelection(this.clickedElement);

            // 全選択要素に対し「TranslateTransform未設定」なら追加しておく
            foreach (var targetElement in selectedElements)
            {
              // Each selected element gets a TransformGroup holding a TranslateTransform. A
              // RenderTransform that is not a TransformGroup is replaced, and its effect is lost.
              TransformGroup group = targetElement.RenderTransform as TransformGroup;
              if (group == null)
              {
                // 形が崩れないように最低限の処置
                group = new TransformGroup();
                targetElement.RenderTransform = group;
              }

              if (!group.Children.OfType<TranslateTransform>().Any())
              {
                // まだ存在しなければ TranslateTransform を追加する
                group.Children.Add(new TranslateTransform());
              }
            }
          }
        }

        // 2) isChildDragging == true の間は、全選択要素の TranslateTransform にdx, dyを加算する
        if (isChildDragging)
        {
          foreach (var targetElement in selectedElements)
          {
            TransformGroup group = targetElement.RenderTransform as TransformGroup;
            if (group != null)
            {
              TranslateTransform translate = group.Children.OfType<TranslateTransform>().FirstOrDefault();
              if (translate != null)
              {
                // Steps accumulate in the render transform only; Canvas.Left and Canvas.Top are
                // not changed.
                translate.X += dx;
                translate.Y += dy;
              }
            }
          }

          // 3) アドナーの四角枠を更新する
          start = cur; // 次のdxを計算するために更新
          var adornerLayer = AdornerLayer.GetAdornerLayer(element);
          // Update redraws the adorner layer so the selection frames follow the moved elements.
          adornerLayer?.Update();
        }
      };

      element.MouseLeftButtonUp += (s, e) =>
      {
        // ここが破棄済みの null なら何もしない
        if (this.clickedElement == null)
          return;

        // 1) まこのエレメント自身は常に ReleaseMouseCapture()
        //    isChildDragging がtrueでも関係なく、そもそもこの Thumb にキャプチャがあるので
        element.ReleaseMouseCapture();

        // 2) ドラッグしていなければ通常クリック扱い (Ctrl, 通常)
        if (!isChildDragging)
        {
          if (Keyboard.Modifiers == ModifierKeys.Control)
          {
            // Ctrl+クリックで追加/削除
            this.ToggleSelection(this.clickedElement);
          }
          else
          {
            // Ctrlなしで単一選択
            this.SelectSingle(this.clickedElement);
          }
        }

        // 3) ドラッグしていた場合は、選択要素ごとに DB座標を更新
        if (isChildDragging)
        {
          foreach (var targetElement in selectedElements)
          {
            // Tag holds the placement row ID that is passed to UpdatePlacementTable.
            string strID = targetElement.Tag.ToString();

            // 計算式:
            //   X = (要素中心座標 - 白地左端) / 白地幅
            //   Y = (要素中心座標 - 白地上端) / 白地高さ

            #region 絶対座標 (canvasOverlay基準) → (正規化座標)
            // 1) 要素の左上座標を canvasOverlay から見た絶対座標にする
            GeneralTransform toOverlay = null;
            try
            {
              // TransformToAncestor throws when the element is no longer under canvasOverlay; that
              // element is skipped and its position is not saved.
              toOverlay = targetElement.TransformToAncestor(canvasOverlay);
            }
            catch
            {
              // ここで例外が起きた場合は、targetElementが破棄済みかもしれないのでスキップ
              continue;
            }

            Point absPos = toOverlay.Transform(new Point(0, 0));
            double absLeft = absPos.X;
            double absTop = absPos.Y;

            double stampX = absLeft + (targetElement.ActualWidth / 2);
            double stampY = absTop + (targetElement.ActualHeight / 2);

            // 2) canvasGrid と imagePage の余白
            double marginX = (this.canvasGrid.Width - this.imagePage.ActualWidth) / 2;
            double marginY = (this.canvasGrid.Height - this.imagePage.ActualHeight) / 2;

            // The centre is mapped through the element's render transform, so it includes the drag
            // offset.
            Point absCenterPos = targetElement
                                .TransformToAncestor(canvasOverlay)
                                .Transform(new Point(targetElement.ActualWidth / 2, targetElement.ActualHeight / 2));

            // 3) imagePage の「ドキュメント座標」を取得
            Point pageCenterOnDoc = imagePage
                                  .TransformToAncestor(canvasGrid)
                                  .Inverse
                                  .Transform(absCenterPos);

            // 4) それを imagePage の「表示サイズ」で割る → 0~1 正規化
            double X = (pageCenterOnDoc.X / imagePage.ActualWidth);
            // Dividing by the displayed page size gives a fraction of the page. For example, on an
            // 800 by 1000 page, a centre at (200, 500) in page coordinates gives X = 0.25 and Y =
            // 0.5.
            double Y = (pageCenterOnDoc.Y / imagePage.ActualHeight);

            Trace.WriteLine($"X:{X} , Y:{Y}");
            #endregion

            // (3) DB更新
            viewModel.UpdatePlacementTable(strID, X, Y);
          }
        }

        // 4) 完了したらドラッグフラグも戻す
        isChildDragging = false;
        // Both flags are reset on every release, so the next press counts as a click until the
        // 3-unit threshold is crossed again.
        this.isMouseDown = false;
      };

      // Touch only selects the element; moving is handled by the mouse handlers above.
      element.TouchDown += (s, e) =>
      {
        HandleElementSelect((FrameworkElement)s);
        e.Handled = true;
      };

    }
    // 追加
    private async void AddToSelection(FrameworkElement fe)
    {
      // The adorner is added only when fe is not already selected, so repeated calls do not stack
      // frames.
      AdornerLayer layer = AdornerLayer.GetAdornerLayer(fe);
      if (!selectedElements.Contains(fe))
      {
        selectedElements.Add(fe);
        layer?.Add(new SelectionAdorner(fe));
      }
    }
    // 単一選択
    private void SelectSingle(FrameworkElement fe)
    {
      // A null element is ignored, and the current selection stays as it is.
      if (fe == null)
        return;

      // 全解除
      foreach (var el in selectedElements)
      {
        var layer = AdornerLayer.GetAdornerLayer(el);
        var adorners = layer?.GetAdorners(el);
        if (adorners != null)
        {
          foreach (var a in adorners) layer.Remove(a);
        }
      }

      // After the old selection's adorners are removed, ClearAllAdorners also empties
      // selectedElements, so the list then holds only fe.
      ClearAllAdorners();

      selectedElements.Add(fe);
      SelectedElement = fe;
      AdornerLayer.GetAdornerLayer(fe)?.Add(new SelectionAdorner(fe));
    }
    // 追加 or 解除
    private void ToggleSelection(FrameworkElement fe)
    {
      if (fe == null)
        return;

      // Deselecting removes fe's adorners but leaves SelectedElement unchanged, even when it is
      // fe.
      var layer = AdornerLayer.GetAdornerLayer(fe);

      if (selectedElements.Contains(fe))
      {
        // 解除
        selectedElements.Remove(fe);
        var adorners = layer?.GetAdorners(fe);
        if (adorners != null)
        {
          foreach (var a in adorners)
            layer.Remove(a);
        }
      }
      else
      {
        // 追加
        selectedElements.Add(fe);
        SelectedElement = fe; // 最後にトグルしたものをアクティブにする
        layer?.Add(new SelectionAdorner(fe));
      }
    }

    #endregion


    #region データベース収録

    //スタンププレースメント更新
    private void UpdateDataTableStampPlacement(string ID, double X, double Y)
    {
      // Sets Left and Top on the stamp placement row with this ID; bEdited is set to true even
      // when no row matches.
      DataSet1.DataTableStampPlacementRow row = this.viewModel.dataSet1.DataTableStampPlacement.AsEnumerable().FirstOrDefault(r => r.Field<string>("ID") == ID);
      if (row != null)
      {
        row["Left"] = X;
        row["Top"] = Y;
      }
      this.viewModel.bEdited = true;

    }

    //文字プレースメント更新
    private void UpdateDataTableTextPlacement(string ID, double X, double Y)
    {
      // 対応するDataSet1行更新(ID検索)
      var row = viewModel.dataSet1.DataTableTextPlacement.AsEnumerable().FirstOrDefault(r => r.Field<string>("ID") == ID);
      // Same update for text placement rows, matched on the ID column; bEdited is set to true
      // whether or not a row was found.
      if (row != null)
      {
        row["Left"] = X;
        row["Top"] = Y;
      }
      this.viewModel.bEdited = true;
    }


    #endregion

  }

}
