/*
 * Connects the page ListView to a PageViewModel in DataContext: each selection change copies the
 * selected items into a new SelectedPages collection, sets SelectedPageIndex and raises
 * ItemSelected with the first selected item.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace PDFNET
{
    /// <summary>
    /// UserControl_PageListView.xaml の相互作用ロジック
    /// </summary>
    public partial class UserControl_PageListView : UserControl
    {
        public UserControl_PageListView()
        {
            InitializeComponent();
        }

        public void SelectNextAfterDelete(int deletedIndex)
        {
            if (listview_page.Items.Count > 0)
            {
                // Keeps the deleted position, clamped to the last item: with 5 items left,
                // deleting index 5 selects index 4; an empty list selects nothing.
                int nextIndex = deletedIndex;
                if (nextIndex >= listview_page.Items.Count)
                {
                    nextIndex = listview_page.Items.Count - 1;
                }
                listview_page.SelectedIndex = nextIndex;
                listview_page.Focus();
            }
        }

        // MainWindowに通知するためのイベント
        public event Action<object>? ItemSelected;

        private void listview_page_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is PageViewModel vm)
            {
                ListView listView = (ListView)sender;
                vm.SelectedPages = new ObservableCollection<PageInfo>(
                listView.SelectedItems.Cast<PageInfo>()
                );

                // SelectedIndex is -1 when the selection is empty, so in that case neither the
                // index nor ItemSelected changes.
                if (listview_page.SelectedIndex >= 0) // -1でなければ有効な選択
                {
                    vm.SelectedPageIndex = listview_page.SelectedIndex;

                    ItemSelected?.Invoke(listview_page.SelectedItems[0]);
                }
            }
        }
    }
}
