/*
 * Provides a small drop-target window that uses MainWindow's view model as its DataContext.
 * Dropped files go to MainWindow, which is then restored. A double-click also restores MainWindow.
 * A single press drags this window unless the view model's bFreeLicense flag is set.
 */
using PDFNET;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfiumViewer;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Resources;
using System.Net.Http;
using System.Net.Mail;
using System.Printing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;
using Image = System.Drawing.Image;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace PDFNET
{
    /// <summary>
    /// Interaction logic for DropTargetWindow.xaml
    /// </summary>
    public partial class DropTargetWindow : Window
    {
        private MainWindow _mainWindow;

        public DropTargetWindow(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            this.DataContext = mainWindow.viewModel;
        }

        /// <summary>
        /// Only file-list drops are handled. The files are handed over before MainWindow is
        /// restored.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                _mainWindow.HandleDroppedFiles(files);
                _mainWindow.Window_Restore();

            }
        }

        /// <summary>
        /// Offers Copy only for a file list; any other data keeps the effect WPF set.
        /// </summary>
        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// ClickCount 2 is checked first, so the second press of a double-click restores MainWindow
        /// instead of starting a drag. DragMove itself needs the left button to be down.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                _mainWindow.Window_Restore();
            }
            else if (e.ButtonState == MouseButtonState.Pressed && !_mainWindow.viewModel.bFreeLicense)
            {
                this.DragMove();
            }
        }

    }
}
