/*
 * Drives a WPF folder tree: a path is resolved to a folder or archive, loaded on a background
 * thread by TreeViewViewModel.LoadFolderTree behind a placeholder item, and placed as the single
 * root of FolderTreeItems. The refresh, sort and filter actions rebuild the tree from the root's
 * path. They then walk the new tree to re-expand and reselect a folder, setting
 * _suppressSelectionChanged so that selection made in code does not reach the view model or the
 * PathSelected event. Selection made by the user goes to the view model and to listeners. A
 * per-item context menu moves a file, together with its matching .pdfnet file, to a favorite
 * folder. Double-clicking a folder opens it in Explorer.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Media;
using Microsoft.Win32;

namespace PDFNET
{
    /// <summary>
    /// Interaction logic for Usercontrol_treeview.xaml
    /// </summary>
    public partial class UserControl_Treeview : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// While true, TreeView_SelectedItemChanged returns at once. It is set around tree
        /// rebuilds, around selection made in code, and in EditPdfNet_Click, and it must be cleared
        /// again afterwards or user clicks stop updating the view model.
        /// </summary>
        private bool _suppressSelectionChanged = false;
        /// <summary>
        /// Menu holding only the refresh command. TreeView_RightClick attaches it to the tree when
        /// the user right-clicks an empty area and removes it when the click lands on an item.
        /// </summary>
        private System.Windows.Controls.ContextMenu _treeViewContextMenu;
        public TreeView TreeViewControl => folderViewTree;
        public UserControl_Treeview()
        {
            InitializeComponent();
            // The view model is created here and never replaced, so every handler reads it back
            // through DataContext.
            this.DataContext = new TreeViewViewModel();
            _treeViewContextMenu = new System.Windows.Controls.ContextMenu();
            var refreshMenu = new System.Windows.Controls.MenuItem { Header = "最新の情報に更新" };
            refreshMenu.Click += RefreshRoot_Click;
            _treeViewContextMenu.Items.Add(refreshMenu);
        }

        public void SelectClear()
        {
            //ツリービューを作り直した場合にハイライトが残ってしまうのでクリア
            object selectedNode = folderViewTree.SelectedItem;
            if (selectedNode != null)
            {
                // The container is looked up because SelectedItem is the data object, and
                // IsSelected must be cleared on its generated TreeViewItem.
                TreeViewItem item = this.GetTreeViewItem(folderViewTree, selectedNode);
                if (item != null)
                {
                    item.IsSelected = false;
                }
            }
        }
        private TreeViewItem GetTreeViewItem(TreeView treeView, object item)
        {
            // ContainerFromItem on the TreeView itself only resolves top-level items, so deeper
            // nodes fall back to the recursive search.
            return treeView.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem
                ?? GetTreeViewItemRecursive(treeView, item);
        }
        /// <summary>
        /// Depth-first search that descends only into containers that have already been generated.
        /// Items under collapsed or not-yet-realized parents are not found, and null is returned.
        /// The match is by reference, because both operands are typed as object.
        /// </summary>
        private TreeViewItem GetTreeViewItemRecursive(ItemsControl parent, object item)
        {
            foreach (var child in parent.Items)
            {
                var container = parent.ItemContainerGenerator.ContainerFromItem(child) as TreeViewItem;
                if (container != null)
                {
                    if (child == item)
                        return container;

                    var result = GetTreeViewItemRecursive(container, item);
                    if (result != null)
                        return result;
                }
            }
            return null;
        }
        public async Task RefreshAndReselect(string rootPath, string selectedPath)
        {
            // Rebuilding clears the item collection, which can raise SelectedItemChanged.
            // Suppression keeps that from clearing SelectedNode or raising PathSelected.
            _suppressSelectionChanged = true;
            await RefreshFolderTreeInternal(rootPath);
            if (this.DataContext is TreeViewViewModel vm && folderViewTree.Items.Count > 0)
            {
                // RootItem is what refresh, sort and filter read their root path from, so it must
                // point at the newly built root before any of them run again.
                vm.RootItem = folderViewTree.Items[0] as TreeItem;
            }

            _suppressSelectionChanged = false;

            // 選択状態の復元
            ReselectNode(selectedPath);
        }
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_suppressSelectionChanged) return;

            // ダミー項目の場合はスキップ
            if (e.NewValue is TreeItem newNode && newNode.IsDummy)
            {
                return;
            }

            if (DataContext is TreeViewViewModel viewModel)
            {
                if (e.NewValue is TreeItem selected)
                {
                    viewModel.SelectedNode = selected;
                    PathSelected?.Invoke(selected);
                    // Only PDF files set SelectedPath, and the test ignores case, so
                    // "C:\docs\a.PDF" matches. Folders and other files set it to an empty string
                    // while still updating SelectedNode and raising PathSelected.
                    if (selected.FullPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        viewModel.SelectedPath = selected.FullPath;
                    }
                    else
                    {
                        viewModel.SelectedPath = "";
                    }
                }
            }
        }
        private async Task RefreshFolderTreeInternal(string rootPath)
        {
            var viewModel = this.DataContext as TreeViewViewModel;
            if (viewModel == null)
            {
                return;
            }
            // If the path is empty, or cannot be resolved to a loadable folder, the current tree
            // is left unchanged.
            if (string.IsNullOrEmpty(rootPath)) return;

            var root = await CheckFolderDrop(rootPath);
            if (root == null)
            {
                return;
            }

            // The root is marked expanded before it is inserted, so its first level shows at once.
            root.IsExpanded = true;

            // UI 更新は同期的に行う
            viewModel.FolderTreeItems.Clear();
            viewModel.FolderTreeItems.Add(root);
        }
        /// <summary>
        /// Resolves a dropped or given path to a tree. A directory is loaded as is. A .zip or
        /// .pdfnet file is passed to LoadFolderTree as the file path itself. Any other existing
        /// file loads its parent folder, so "C:\a\b.pdf" loads "C:\a". A path that exists as
        /// neither returns null.
        /// </summary>
        public async Task<TreeItem> CheckFolderDrop(string FolderPath)
        {
            TreeItem root = null;
            if (Directory.Exists(FolderPath))
            {
                root = await LoadFolderAsync(FolderPath);
            }
            else if (System.IO.File.Exists(FolderPath))
            {
                //ZIPファイルか？
                if (System.IO.Path.GetExtension(FolderPath).Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
                    System.IO.Path.GetExtension(FolderPath).Equals(".pdfnet", StringComparison.OrdinalIgnoreCase))
                {
                    root = await LoadFolderAsync(FolderPath);
                } else
                {
                    string folder = Path.GetDirectoryName(FolderPath);
                    if (Directory.Exists(folder))
                    {
                        root = await LoadFolderAsync(folder);
                    }
                }
            }
            return root;
        }
        private async Task<TreeItem> LoadFolderAsync(string folderPath)
        {
            var viewModel = this.DataContext as TreeViewViewModel;
            if (viewModel == null)
            {
                return null;
            }

            // --- UI スレッドでダミーを追加 ---
            viewModel.FolderTreeItems.Clear();
            var dummy = new TreeItem { Name = "Loading...", IsDummy = true };
            viewModel.FolderTreeItems.Add(dummy);

            // --- 処理をバックグラウンドで行い、フォルダー情報を取得 ---
            var root = await Task.Run(() =>
            {
                // ここでは UI オブジェクトには触らず TreeItem のみ生成
                return viewModel.LoadFolderTree(folderPath);
            });

            // --- UI スレッドで再度チェックしてから FolderTreeItems を置き換え ---
            // （ダミーを書き換えた瞬間にユーザーが別のノードを選んでいる可能性があるためチェック）
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // The comparison is by reference. A later call has cleared this call's dummy and
                // added its own, so an older, slower load cannot overwrite a newer one.
                if (ReferenceEquals(dummy, viewModel.FolderTreeItems[0]))
                {
                    viewModel.FolderTreeItems.Clear();
                    viewModel.FolderTreeItems.Add(root);
                }
                return;
            });

            // The root is returned even when the swap was skipped, and RefreshFolderTreeInternal
            // then inserts it anyway.
            return root;
        }
        private async Task ReselectNode(string path)
        {
            if (string.IsNullOrEmpty(path)) return;

            var viewModel = DataContext as TreeViewViewModel;
            if (viewModel == null) return;

            // ダミーしかない場合は何もしない
            var realNode = viewModel.FolderTreeItems.FirstOrDefault(x => !x.IsDummy);
            if (realNode == null)
            {
                return;
            }

            // ツリーの各階層を走査して展開していく必要がある
            string[] parts = path.Split(Path.DirectorySeparatorChar);
            // The walk starts at the root and only looks among the current node's children.
            // Leading parts that are ancestors of the root, such as "C:\" when the root is
            // "C:\docs", find no match and are skipped while current stays at the root.
            TreeItem current = viewModel.FolderTreeItems.FirstOrDefault(); // ルート

            if (current == null) return;

            string accum = "";
            for (int i = 0; i < parts.Length; i++)
            {
                accum = i == 0 ? parts[0] + Path.DirectorySeparatorChar : Path.Combine(accum, parts[i]); // "C:" の後に区切りを入れる

                // Matching ignores case and compares against AllChildren rather than the filtered
                // view, so a folder hidden by the filter can still be reached.
                var next = current.AllChildren.FirstOrDefault(c => string.Equals(c.FullPath, accum, StringComparison.OrdinalIgnoreCase));
                if (next != null)
                {
                    next.IsExpanded = true;

                    // レイアウト更新を1回だけ待つ
                    await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

                    current = next;
                }
            }
            // If no part matched, current is still the root, and the root gets selected.
            selectTreeItem(current);
        }
        private void selectTreeItem(TreeItem node)
        {
            if (!(DataContext is TreeViewViewModel viewModel)) return;

            // The work is posted at Background priority so it runs after the expansions above have
            // been laid out; otherwise the target container may not exist yet.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var treeViewItem = GetTreeViewItemFromTreeItem(node);
                if (treeViewItem != null)
                {
                    // Setting IsSelected from code raises SelectedItemChanged. With the flag set,
                    // the handler returns early, so SelectedNode, SelectedPath and PathSelected
                    // keep their previous values.
                    _suppressSelectionChanged = true;
                    treeViewItem.IsSelected = true;
                    treeViewItem.BringIntoView();
                    _suppressSelectionChanged = false;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        private TreeViewItem GetTreeViewItemFromTreeItem(TreeItem target)
        {
            return GetTreeViewItemRecursive(folderViewTree, target);
        }
        /// <summary>
        /// The same search as the object overload. The TreeItem argument is compared by reference
        /// against the child typed as object, and only generated containers are visited.
        /// </summary>
        private TreeViewItem GetTreeViewItemRecursive(ItemsControl parent, TreeItem target)
        {
            foreach (var child in parent.Items)
            {
                var container = parent.ItemContainerGenerator.ContainerFromItem(child) as TreeViewItem;
                if (container != null)
                {
                    if (child == target)
                        return container;

                    var result = GetTreeViewItemRecursive(container, target);
                    if (result != null)
                        return result;
                }
            }
            return null;
        }
        /// <summary>
        /// Depth-first search over the model rather than over containers, so it finds nodes whether
        /// or not they are expanded or realized; the path comparison ignores case.
        /// </summary>
        private TreeItem FindNodeByPath(TreeItem node, string path)
        {
            if (node == null) return null;

            if (string.Equals(node.FullPath, path, StringComparison.OrdinalIgnoreCase))
                return node;

            foreach (var child in node.AllChildren)
            {
                var found = FindNodeByPath(child, path);
                if (found != null) return found;
            }
            return null;
        }
        private TreeItem FindNodeByPath(string path)
        {
            var viewModel = DataContext as TreeViewViewModel;
            // The search starts only at the first top-level item, which is either the loaded root
            // or the placeholder.
            if (viewModel == null || viewModel.FolderTreeItems.Count == 0)
                return null;

            return FindNodeByPath(viewModel.FolderTreeItems[0], path);
        }
        /// <summary>
        /// Returns a task that becomes true once an item whose FullPath equals fullPath has been
        /// selected. The search runs on the dispatcher at Background priority, and an exception
        /// counts as not found. Because SetResult is in the finally block, the task always
        /// completes.
        /// </summary>
        public Task SelectPath(string fullPath)
        {
            var tcs = new TaskCompletionSource<bool>();

            // UI を使うので Dispatcher に回す
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                bool result = false;
                try
                {
                    foreach (var item in folderViewTree.Items)
                    {
                        if (folderViewTree.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem tv)
                        {
                            if (SelectRecursive(tv, fullPath))
                            {
                                result = true;
                                break;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    tcs.SetResult(result);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);

            return tcs.Task;
        }
        /// <summary>
        /// Unlike ReselectNode, this uses an exact, case-sensitive comparison. Every non-matching
        /// node visited is expanded and laid out so its children get containers, which leaves each
        /// searched branch expanded.
        /// </summary>
        private bool SelectRecursive(TreeViewItem item, string fullPath)
        {
            if (item.DataContext is TreeItem ti && ti.FullPath == fullPath)
            {
                item.IsSelected = true;
                item.BringIntoView();
                return true;
            }

            item.IsExpanded = true;
            item.UpdateLayout();

            foreach (var child in item.Items)
            {
                if (item.ItemContainerGenerator.ContainerFromItem(child) is TreeViewItem tv)
                {
                    if (SelectRecursive(tv, fullPath))
                        return true;
                }
            }

            return false;
        }
        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            // Expanded is a routed event, so OriginalSource is taken instead of sender to reach
            // the item that actually expanded; its model is then kept in step.
            if (e.OriginalSource is TreeViewItem tvi)
            {
                if (tvi.DataContext is TreeItem item)
                {
                    item.IsExpanded = true;
                }
            }
        }
        private void TreeViewItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // ダブルクリック
            Point p = e.GetPosition(folderViewTree);
            HitTestResult result = VisualTreeHelper.HitTest(folderViewTree, p);
            if (result == null) return;
            // The nearest TreeViewItem above the hit element is the innermost item under the
            // pointer. If the handler is raised again for an enclosing item, sender differs from
            // it and that call returns, so only the item actually clicked acts.
            TreeViewItem tvi = FindParent<TreeViewItem>(result.VisualHit);
            if (sender != tvi)
            {
                return;
            }
            TreeItem item = tvi?.DataContext as TreeItem;
            if (item == null)
                return;

            // Double-clicking a PDF does nothing here. Only an existing folder is opened in
            // Explorer, and failures to start it are ignored.
            if (!item.FullPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                if (Directory.Exists(item.FullPath))
                {
                    // フォルダをエクスプローラで開く
                    try
                    {
                        Process.Start("explorer.exe", item.FullPath);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // The event is marked handled for every item that passes the checks, including PDFs.
            e.Handled = true;
        }
        // コンテキストメニュー
        private void FileContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.ContextMenu menu)
                return;

            var fe = menu.PlacementTarget as FrameworkElement;
            var item = fe?.DataContext as TreeItem;
            if (item == null || item.IsFolder || item.IsDummy)
                return;

            // The favorite folders come from the hosting MainWindow's view model; when the control
            // is hosted elsewhere, the submenu is left as it was.
            var mainVM = (Window.GetWindow(menu) as MainWindow)?.viewModel;
            if (mainVM == null)
                return;
            var favDirs = mainVM.FavoriteDirectories;
            if (favDirs == null)
                return;
            // TreeViewItem_Loaded puts the "送る" item at index 0, and its submenu is rebuilt on
            // each opening so it reflects the current favorites.
            MenuItem parentItem = menu.Items[0] as MenuItem; // "送る"
            parentItem.Items.Clear();
            // Index 0 of the favorites is skipped. The file's own folder is also skipped, using an
            // exact string comparison.
            for (int i = 1; i < favDirs.Count; i++)
            {
                if (Path.GetDirectoryName(item.FullPath) == favDirs[i])
                {
                    continue;
                }
                var mi = new MenuItem { Header = favDirs[i] };
                mi.Click += (s, ev) =>
                {
                    // The target folder is read from the clicked item's header, and the file path
                    // is captured from the item the menu was opened on.
                    MoveFile(item.FullPath, mi.Header.ToString());
                };
                parentItem.Items.Add(mi);
            }
        }
        //ファイル移動
        private void MoveFile(string sourceFile, string destFolder)
        {
            try
            {
                if (!File.Exists(sourceFile))
                    return;

                // 移動先フォルダを作成（なければ）
                if (!Directory.Exists(destFolder))
                    Directory.CreateDirectory(destFolder);

                string fileName = Path.GetFileName(sourceFile);
                string destPath = Path.Combine(destFolder, fileName);
                // 移動先のパスを決定（同名ファイルがあれば連番追加）
                string pdfnetFile = Path.ChangeExtension(sourceFile, ".pdfnet");
                // 同名ファイルがある場合は連番を付ける
                destPath = GetUniqueFilePath(destPath);
                // PDF© は連番を付けた PDF と同じ名前にする
                string destPdfNetPath = Path.ChangeExtension(destPath, ".pdfnet");

                // ファイルを移動（上書きしない）
                File.Move(sourceFile, destPath);
                //PDFNETファイルがあれば、移動
                if (File.Exists(pdfnetFile) && !File.Exists(destPdfNetPath))
                {
                    File.Move(pdfnetFile, destPdfNetPath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("ファイルを移動できませんでした:\n" + ex.Message);
            }
        }
        /// <summary>
        /// Returns path unchanged when no file exists there. Otherwise it tries " (1)", " (2)" and
        /// so on before the extension until a free name is found: "report.pdf" becomes "report
        /// (1).pdf", then "report (2).pdf". Only files are checked, not directories.
        /// </summary>
        public static string GetUniqueFilePath(string path)
        {
            if (!File.Exists(path))
                return path;

            string directory = Path.GetDirectoryName(path);
            string filename = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            int count = 1;
            string newPath;
            do
            {
                newPath = Path.Combine(directory, $"{filename} ({count}){extension}");
                count++;
            } while (File.Exists(newPath));

            return newPath;
        }
        //ツリービューのコンテキストメニュー制御用
        private void TreeViewItem_Loaded(object sender, RoutedEventArgs e)
        {
            var tvi = (TreeViewItem)sender;
            var item = tvi.DataContext as TreeItem;

            // フォルダーは ContextMenu を消す
            if (item != null)
            {
                // Folders and the placeholder get no item menu, so a right-click on them shows
                // nothing.
                if (item.IsFolder || item.IsDummy)
                {
                    tvi.ContextMenu = null;
                    return;
                }
            }
            // Loaded can fire more than once for the same container, so the menu is only built
            // when none is attached. Its content is filled later, in FileContextMenu_Opened.
            if (tvi.ContextMenu == null)
            {
                var ctx = new System.Windows.Controls.ContextMenu();
                ctx.Opened += FileContextMenu_Opened;
                MenuItem parentItem = new MenuItem { Header = "送る" };
                ctx.Items.Add(parentItem);
                tvi.ContextMenu = ctx;
            }
        }
        // ビジュアルツリーを上にたどって最も近い T を返す（なければ null）
        private static T? VisualUpwardSearch<T>(DependencyObject? source) where T : DependencyObject
        {
            while (source != null && source is not T)
                source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            return source as T;
        }
        private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject => VisualUpwardSearch<T>(child);

        private void TreeView_RightClick(object sender, MouseButtonEventArgs e)
        {
            DependencyObject clickedElement = e.OriginalSource as DependencyObject;
            var item = VisualUpwardSearch<TreeViewItem>(clickedElement);
            // A click on an item removes the tree-level menu so only that item's own menu can
            // appear. A click on empty space attaches the refresh menu.
            if (item != null)
            {
                folderViewTree.ContextMenu = null;
            }
            else
            {
                folderViewTree.ContextMenu = _treeViewContextMenu;
            }
        }
        private async void RefreshRoot_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is TreeViewViewModel vm && vm.RootItem != null)
            {
                var rootPath = vm.RootItem.FullPath;
                // The node to restore after the rebuild is the selected folder itself, the folder
                // containing the selected file, or the root when nothing is selected.
                string selectedPath = rootPath;
                if (vm.SelectedNode != null)
                {
                    if (vm.SelectedNode.IsFolder)
                    {
                        selectedPath = vm.SelectedNode.FullPath;
                    }
                    if (vm.SelectedNode.IsFile)
                    {
                        selectedPath = Path.GetDirectoryName(vm.SelectedNode.FullPath);
                    }
                }
                RefreshAndReselect(vm.RootItem.FullPath, selectedPath);
            }
        }
        public event Action<TreeItem> PathSelected;
        private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (base.DataContext is TreeViewViewModel vm && vm.RootItem != null)
            {
                // The filter is stored only once a tree is loaded; it is applied to the nodes when
                // button_treeviewFilter_Click runs.
                vm.FilterText = this.FilterTextBox.Text; // RootItem に適用し、後で展開するフォルダにも使う
            }
        }
        private void SortButton_Click(object sender, RoutedEventArgs e)
        {
            if (base.DataContext is TreeViewViewModel vm)
            {
                var btn = sender as System.Windows.Controls.Button;
                // The menu is rebuilt on every click so the check mark follows the current
                // sortOrder.
                var menu = new System.Windows.Controls.ContextMenu();
                menu.Items.Add(CreateSortItem("名前 昇順", vm.sortOrder == TreeViewViewModel.SortMode.NameAsc, TreeViewViewModel.SortMode.NameAsc));
                menu.Items.Add(CreateSortItem("名前 降順", vm.sortOrder == TreeViewViewModel.SortMode.NameDesc, TreeViewViewModel.SortMode.NameDesc));
                menu.Items.Add(new System.Windows.Controls.Separator());
                menu.Items.Add(CreateSortItem("日付 昇順", vm.sortOrder == TreeViewViewModel.SortMode.DateAsc, TreeViewViewModel.SortMode.DateAsc));
                menu.Items.Add(CreateSortItem("日付 降順", vm.sortOrder == TreeViewViewModel.SortMode.DateDesc, TreeViewViewModel.SortMode.DateDesc));
                menu.PlacementTarget = btn;
                menu.IsOpen = true;
            }
        }
        private System.Windows.Controls.MenuItem CreateSortItem(string header, bool isCurrentMode, TreeViewViewModel.SortMode mode)
        {
            var item = new System.Windows.Controls.MenuItem { Header = header };
            item.IsChecked = isCurrentMode;
            // The view model is captured when the item is created. A click stores the new sort
            // mode and rebuilds the tree from the root path, restoring the selected folder with
            // the same rules as RefreshRoot_Click.
            if (this.DataContext is TreeViewViewModel vm)
            {
                item.Click += (_, __) =>
                {
                    vm.sortOrder = mode;
                    if (vm.RootItem == null) return;
                    var rootPath = vm.RootItem.FullPath;
                    string selectedPath = rootPath;
                    if (vm.SelectedNode != null)
                    {
                        if (vm.SelectedNode.IsFolder)
                        {
                            selectedPath = vm.SelectedNode.FullPath;
                        }
                        if (vm.SelectedNode.IsFile)
                        {
                            selectedPath = Path.GetDirectoryName(vm.SelectedNode.FullPath);
                        }
                    }
                    RefreshAndReselect(vm.RootItem.FullPath, selectedPath);
                };
            }
            return item;
        }
        public event Action<TreeItem> EditPdfNetRequested;
        private void EditPdfNet_Click(object sender, RoutedEventArgs e)
        {
            // Selection changes raised while the request is handled, including those made by
            // EditPdfNetRequested subscribers, are ignored. SelectedPath is set to the item's
            // PdfPath directly instead.
            this._suppressSelectionChanged = true;
            if (sender is Button btn)
            {
                var item = btn.DataContext as TreeItem;
                if (item != null)
                {
                    var viewModel = this.DataContext as TreeViewViewModel;
                    if (viewModel != null)
                    {
                        viewModel.SelectedPath = item.PdfPath;
                    }
                    EditPdfNetRequested?.Invoke(item);
                }
            }
            this._suppressSelectionChanged = false;
        }
        private void Node_Click(object sender, RoutedEventArgs e)
        {

        }
        private async void button_treeviewFilter_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as TreeViewViewModel;
            if (vm != null && vm.RootItem != null)
            {
                var rootPath = vm.RootItem.FullPath;
                string selectedPath = rootPath;
                if (vm.SelectedNode != null)
                {
                    if (vm.SelectedNode.IsFolder)
                    {
                        selectedPath = vm.SelectedNode.FullPath;
                    }
                    if (vm.SelectedNode.IsFile)
                    {
                        selectedPath = Path.GetDirectoryName(vm.SelectedNode.FullPath);
                    }
                }
                // The rebuild is awaited, so RootItem already points at the new root when the
                // filter text is applied to it.
                await RefreshAndReselect(vm.RootItem.FullPath, selectedPath);
                vm.RootItem.ApplyFilter(this.FilterTextBox.Text);
            }
        }
    }
}
