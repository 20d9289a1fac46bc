/*
 * Holds only the loading window's XAML initialization; nothing here opens, updates or closes it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfiumViewer;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using UglyToad.PdfPig;

namespace PDFNET;

/// <summary>
/// LoadingWindow.xaml の相互作用ロジック
/// </summary>
public partial class LoadingWindow : Window
{
    public LoadingWindow()
    {
        InitializeComponent();
    }
}
