using System.Reflection;
using System.Windows;

namespace PDFNET
{
    /// <summary>
    /// Shows the product, its version and the edition it runs as. The licence check stays in
    /// force: this window offers no way to switch the edition, so FreeLicense comes back as it
    /// went in.
    /// </summary>
    public partial class aboutWindow : Window
    {
        public bool FreeLicense { get; }

        public aboutWindow(bool freeLicense)
        {
            InitializeComponent();
            FreeLicense = freeLicense;
            textblock_version.Text = "バージョン " + Assembly.GetExecutingAssembly().GetName().Version;
            textblock_edition.Text = "エディション: " + (FreeLicense ? "フリー版" : "ライセンス版");
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
