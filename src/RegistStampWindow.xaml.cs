/*
 * Hosts the stamp registration control and gives it a new StampListViewModel wrapping the given
 * stamp table as its DataContext.
 */
using System.Windows;

namespace PDFNET
{
    public partial class RegistStampWindow : Window
    {
        public RegistStampWindow(DataSet1.DataTableStampDataTable dataTableStamp)
        {
            InitializeComponent();

            StampListViewModel vm = new(dataTableStamp);
            usercontrol_registstamp.DataContext = vm;
        }
    }
}
