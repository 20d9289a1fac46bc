using System.Windows;

namespace PDFNET
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var window = new MainWindow();
            this.MainWindow = window;

            // コマンドライン引数の1つ目を起動ファイルとして渡す（Window_Loaded が読む）
            if (e.Args.Length > 0)
            {
                // The path is made absolute here, so a relative argument resolves against the
                // directory the app was launched from.
                window.startupFile = System.IO.Path.GetFullPath(e.Args[0]);
            }

            window.Show();
        }
    }
}
