using System.Runtime.InteropServices;

namespace PDFNET
{
    public static class ShellRefresh
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, string dwItem1, IntPtr dwItem2);

        private const int SHCNE_UPDATEDIR = 0x00001000;
        private const uint SHCNF_PATHW = 0x0005;

        // 保存後にフォルダの内容が変わったことをエクスプローラーに通知する
        public static void RefreshFolder(string? folder)
        {
            if (string.IsNullOrEmpty(folder)) return;
            SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW, folder, IntPtr.Zero);
        }
    }
}
