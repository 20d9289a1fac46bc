/*
 * Builds a tree of TreeItem nodes for a folder, or for a .zip or .pdfnet archive, and keeps a text
 * filter applied to it. For a folder only one level is read at first. Files that share a base name
 * are merged into one row. Each subfolder gets a placeholder child and an expansion handler that
 * reads its contents once, on demand. Archives are read whole from their entry names, the
 * sortOrder field sets the order at every folder level, and the filter is reapplied to RootItem
 * whenever FilterText changes.
 */
using ClosedXML.Excel;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json;
using PDFNET;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using DataSet1TableAdapters;
using UglyToad.PdfPig.Content;
using Path = System.IO.Path;
using Window = System.Windows.Window;

namespace PDFNET
{
    public class TreeViewViewModel : INotifyPropertyChanged
    {
        private string _selectedPath;
        public string SelectedPath
        {
            get => _selectedPath;
            // Raises PropertyChanged on every assignment, even when the value is unchanged.
            set { _selectedPath = value; OnPropertyChanged(nameof(SelectedPath)); }
        }

        public TreeItem SelectedNode { get; set; }

        public TreeItem RootItem { get;set; }

        private string? _filterText;
        public string? FilterText
        {
            get => _filterText;
            set
            {
                // The guard skips identical values, so setting the same text again neither
                // notifies nor rebuilds the visible children.
                if (_filterText != value)
                {
                    // A null or empty value shows every item, because ApplyFilter treats it as no
                    // keyword. Nothing is filtered while RootItem is null.
                    _filterText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilterText)));

                    // RootItem に対してフィルタ適用（AllChildren を元に VisibleChildren を更新）
                    RootItem?.ApplyFilter(_filterText);
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name, so a property setter can call this
        /// with no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // 🔹 本元プロパティ
        public ObservableCollection<TreeItem> FolderTreeItems { get; set; } = new();

        /// <summary>
        /// フォルダツリーを構築
        /// </summary>
       public TreeItem LoadFolderTree(string folderPath)
       {
            var rootNode = new TreeItem
            {
                Name = System.IO.Path.GetFileName(folderPath),
                FullPath = folderPath
            };

            // The extension match ignores case, so A.ZIP and x.PdfNet are both opened as archives.
            // Any other path is treated as a folder.
            if (System.IO.Path.GetExtension(folderPath).Equals(".zip", StringComparison.OrdinalIgnoreCase)
            || System.IO.Path.GetExtension(folderPath).Equals(".pdfnet", StringComparison.OrdinalIgnoreCase))
            {
                // Archive loading has no try/catch, so a missing or unreadable archive throws out
                // of this method to the caller.
                LoadZipChildren(rootNode, folderPath);
                // Archive nodes get no filter pass while loading. This one call fills
                // VisibleChildren down the whole tree, because ApplyFilter recurses into nodes
                // that have children, and the empty keyword keeps every item.
                rootNode.ApplyFilter("");
            }
            else
            {
                // Only the first level is read here; deeper levels load when a folder is expanded.
                LoadFirstLevel(rootNode);
             }
            return rootNode;
        }


        public enum SortMode { NameAsc, NameDesc, DateAsc, DateDesc }
        /// <summary>
        /// The field is public and is read at each load, so a change affects only folders read
        /// afterwards, and rows already built keep their order.
        /// </summary>
        public SortMode sortOrder = SortMode.DateDesc;

        /// <summary>
        /// OrderBy is stable, so files with equal keys keep the order Directory.GetFiles returned.
        /// The name modes compare only the file name, not the folder part. The date modes read each
        /// file's last write time once per file.
        /// </summary>
        private string[] SortFiles(string[] files)
        {
            return sortOrder switch
            {
                SortMode.NameAsc => files.OrderBy(f => Path.GetFileName(f)).ToArray(),
                SortMode.NameDesc => files.OrderByDescending(f => Path.GetFileName(f)).ToArray(),
                SortMode.DateAsc => files.OrderBy(f => File.GetLastWriteTime(f)).ToArray(),
                SortMode.DateDesc => files.OrderByDescending(f => File.GetLastWriteTime(f)).ToArray(),
                _ => files
            };
        }

        /// <summary>
        /// Follows the same rules as SortFiles, but the dates come from Directory.GetLastWriteTime.
        /// </summary>
        private string[] SortDirs(string[] dirs)
        {
            return sortOrder switch
            {
                SortMode.NameAsc => dirs.OrderBy(d => Path.GetFileName(d)).ToArray(),
                SortMode.NameDesc => dirs.OrderByDescending(d => Path.GetFileName(d)).ToArray(),
                SortMode.DateAsc => dirs.OrderBy(d => Directory.GetLastWriteTime(d)).ToArray(),
                SortMode.DateDesc => dirs.OrderByDescending(d => Directory.GetLastWriteTime(d)).ToArray(),
                _ => dirs
            };
        }

        /// <summary>
        /// フォルダ直下のファイル・フォルダだけ読み込む
        /// </summary>
        /// <param name="node"></param>
        /// <param name="keyword"></param>
        private void LoadFirstLevel(TreeItem node, string keyword = "")
        {
            // Rows are keyed by the file name without its extension, so report.pdf and
            // report.pdfnet share one row.
            var fileGroups = new Dictionary<string, TreeItem>();

            // PDFファイル取得
            try
            {
                // If the folder can't be listed, the catches below swallow the error and this step
                // simply adds no rows.
                var pdfFiles = Directory.GetFiles(node.FullPath, "*.pdf");
                pdfFiles = SortFiles(pdfFiles);
                foreach (var f in pdfFiles)
                {
                    string key = Path.GetFileNameWithoutExtension(f);
                    // This assigns through the indexer, so a later file with the same key replaces
                    // the earlier row instead of throwing.
                    fileGroups[key] = new TreeItem
                    {
                        Name = key,
                        FullPath = f,
                        HasPdf = true,
                        PdfPath = f,
                        IsLoaded = true
                    };
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (Exception) { }

            // PDF© ファイル取得
            try
            {
                var pdfNetFiles = Directory.GetFiles(node.FullPath, "*.pdfnet");
                pdfNetFiles = SortFiles(pdfNetFiles);
                foreach (var f in pdfNetFiles)
                {
                    string key = Path.GetFileNameWithoutExtension(f);
                    // A companion with no matching PDF gets its own row whose FullPath is the
                    // companion file itself, so the row counts as a file, not a folder.
                    if (!fileGroups.ContainsKey(key))
                    {
                        fileGroups[key] = new TreeItem
                        {
                            Name = key,
                            FullPath = f,
                            HasPdfNet = true,
                            PdfNetPath = f,
                            IsLoaded = true
                        };
                    }
                    else
                    {
                        // A row already exists for this base name, so only the .pdfnet flag and
                        // path are added. Name and FullPath keep the values set by the first loop.
                        fileGroups[key].HasPdfNet = true;
                        fileGroups[key].PdfNetPath = f;
                    }
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (Exception) { }

            // 全ファイルアイテムを AllChildren に追加
            foreach (var item in fileGroups.Values)
                node.AllChildren.Add(item);

            // フォルダ取得
            try
            {
                // Folders are read after files, so in AllChildren every file row comes before
                // every subfolder.
                var subDirs = Directory.GetDirectories(node.FullPath);
                subDirs = SortDirs(subDirs);
                foreach (var d in subDirs)
                {
                    // IsLoaded false marks the folder for LoadChildrenLazy, which reads it on the
                    // first expansion.
                    var child = new TreeItem
                    {
                        Name = Path.GetFileName(d),
                        FullPath = d,
                        IsLoaded = false // 遅延読み込み用
                    };

                    // ダミーを入れておくとTreeView展開ボタンが表示される
                    child.AllChildren.Add(new TreeItem { Name = "Loading...", IsDummy = true });

                    // 展開時に改めて読み込む処理
                    child.OnExpanded += (s, e) =>
                    {
                        // The filter in force when the folder is expanded is used, not the
                        // keyword of the first load.
                        LoadChildrenLazy(child, FilterText ?? "");
                    };

                    // The handler closes over this iteration's child, so each folder loads its own
                    // contents, using the FilterText in force when it is expanded.
                    node.AllChildren.Add(child);
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (Exception) { }

            // ここで初めてフィルタ適用
            node.ApplyFilter(keyword);
        }

        /// <summary>
        /// Reads one folder level on the first expansion, with the same pairing and ordering as
        /// LoadFirstLevel. It then marks the node loaded, so later expansions return at once.
        /// </summary>
        private void LoadChildrenLazy(TreeItem node, string keyword = "")
        {
            // IsExpanded fires OnExpanded each time it turns true, so without this guard every
            // collapse and re-expand would rebuild the children.
            if (node.IsLoaded) return;
            // Removes the Loading... placeholder before the real children are added.
            node.AllChildren.Clear();

            var fileGroups = new Dictionary<string, TreeItem>();

            // PDF
            try
            {
                // The bare catches in this method swallow every failure. An unreadable folder ends
                // up with no children and is never read again, since IsLoaded is still set at the
                // end.
                foreach (var f in SortFiles(Directory.GetFiles(node.FullPath, "*.pdf")))
                {
                    string key = Path.GetFileNameWithoutExtension(f);
                    fileGroups[key] = new TreeItem
                    {
                        Name = key,
                        FullPath = f,
                        HasPdf = true,
                        PdfPath = f,
                        IsLoaded = true
                    };
                }
            }
            catch { }

            // PDF©
            try
            {
                foreach (var f in SortFiles(Directory.GetFiles(node.FullPath, "*.pdfnet")))
                {
                    string key = Path.GetFileNameWithoutExtension(f);
                    if (!fileGroups.ContainsKey(key))
                    {
                        fileGroups[key] = new TreeItem
                        {
                            Name = key,
                            FullPath = f,
                            HasPdfNet = true,
                            PdfNetPath = f,
                            IsLoaded = true
                        };
                    }
                    else
                    {
                        fileGroups[key].HasPdfNet = true;
                        fileGroups[key].PdfNetPath = f;
                    }
                }
            }
           catch { }

            // 子ファイルを追加
            foreach (var item in fileGroups.Values)
                node.AllChildren.Add(item);

            // 子フォルダ（遅延ダミー付きで追加）
            try
            {
                foreach (var d in SortDirs(Directory.GetDirectories(node.FullPath)))
                {
                    var child = new TreeItem
                    {
                        Name = Path.GetFileName(d),
                        FullPath = d,
                        IsLoaded = false
                    };
                    // Each grandchild folder gets its own placeholder and handler, so loading
                    // stays one level at a time however deep the tree goes.
                    child.AllChildren.Add(new TreeItem { Name = "Loading...", IsDummy = true });

                    // 孫も展開時にロード
                    child.OnExpanded += (s, e) =>
                    {
                        LoadChildrenLazy(child, FilterText ?? "");
                    };

                    node.AllChildren.Add(child);
                }
            }
            catch { }

            // The filter is applied before IsLoaded is set, using the keyword the expansion
            // handler passed in.
            node.ApplyFilter(keyword);
            node.IsLoaded = true;
        }


        /// <summary>
        /// 指定したフォルダの子要素を再帰的に読み込む
        /// </summary>
        private void LoadChildren(TreeItem node)
        {
            // This eager recursive variant reads *.pdf files and every subfolder depth-first. It
            // does no pairing, sorting, placeholders or filter pass, and each Name keeps its
            // extension.
            string[] files = Array.Empty<string>();
            try
            {
                // If listing the files fails, the method returns and the node gets no children. If
                // listing the folders fails, it returns after the files are already added.
                files = Directory.GetFiles(node.FullPath, "*.pdf");
            }
            catch (UnauthorizedAccessException) { return; }
            catch (Exception) { return; }

            foreach (var f in files)
            {
                node.AllChildren.Add(new TreeItem { Name = Path.GetFileName(f), FullPath = f });
            }

            string[] dirs = Array.Empty<string>();
            try
            {
                dirs = Directory.GetDirectories(node.FullPath);
            }
            catch (UnauthorizedAccessException) { return; }
            catch (Exception) { return; }

            foreach (var d in dirs)
            {
                var child = new TreeItem { Name = Path.GetFileName(d), FullPath = d };
                // Recursion happens before the child is attached, so each subtree is complete when
                // it is added, and the call stack grows with folder depth.
                LoadChildren(child);
                node.AllChildren.Add(child);
            }
        }
        /// <summary>
        /// ZIPファイルを階層的に読み込み TreeView に追加する
        /// </summary>
        private void LoadZipChildren(TreeItem root, string zipPath)
        {
           
            // The using declaration keeps the archive open for the whole loop and disposes of it
            // when the method exits, even on an exception.
            using var zip = ZipFile.OpenRead(zipPath);

            foreach (var entry in zip.Entries)
            {
                // entry.FullName はフォルダも含んだパス (例: "folderA/fileだ1.txt")
                var parts = entry.FullName.Split('/');

                TreeItem? currentNode = root;

                foreach (var part in parts)
                {
                    // Skips empty segments, such as the trailing one of a folder entry like docs/
                    // or one left by a doubled slash, so no nameless nodes are created.
                    if (string.IsNullOrEmpty(part)) continue;

                    // すでに追加済みのノードを探す
                    var existing = currentNode.AllChildren.FirstOrDefault(c => c.Name == part);
                    // The Name lookup searches only the current level. The same name in different
                    // folders gives separate nodes, while repeated segments reuse the existing
                    // node.
                    if (existing == null)
                    {
                        // FullPath records the entry that first created the node: if a/b.pdf comes
                        // before a/, folder node a gets FullPath x.zip|a/b.pdf. Such paths are not
                        // real directories, so IsFolder is false, and the filter treats a node as
                        // a folder when it has children.
                        existing = new TreeItem
                        {
                            Name = part,
                            FullPath = zipPath + "|" + entry.FullName // ZIP内パスを識別可能にする
                        };
                        currentNode.AllChildren.Add(existing);
                    }
                    // Descends so that the next segment is looked up under this node.
                    currentNode = existing;
                }
            }
        }
    }

}
