// Stand-in for the Windows Script Host COM type library (IWshRuntimeLibrary): COM references do not
// build with the .NET SDK. Only what PDF.NET calls: new WshShell(), CreateShortcut(path).TargetPath,
// read from the .lnk file itself (Shell Link binary format, MS-SHLLINK), without COM.
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; }
    }

    public class WshShell
    {
        public IWshShortcut CreateShortcut(string pathLink)
        {
            return new WshShortcut(ReadTargetPath(File.ReadAllBytes(pathLink)));
        }

        private class WshShortcut : IWshShortcut
        {
            public WshShortcut(string targetPath) { TargetPath = targetPath; }
            public string TargetPath { get; }
        }

        private const int HasLinkTargetIDList = 0x1;
        private const int HasLinkInfo = 0x2;
        private const int VolumeIDAndLocalBasePath = 0x1;
        private const int CommonNetworkRelativeLinkAndPathSuffix = 0x2;

        // ShellLinkHeader (76 bytes), then LinkTargetIDList (skipped by its size), then LinkInfo.
        // The target is LocalBasePath (or the share's NetName) followed by CommonPathSuffix.
        // A link without LinkInfo gives "" (the caller then keeps the .lnk path).
        private static string ReadTargetPath(byte[] b)
        {
            if (b.Length < 0x4C || BitConverter.ToInt32(b, 0) != 0x4C)
                throw new InvalidDataException("not a shell link");

            int flags = BitConverter.ToInt32(b, 0x14);
            int pos = 0x4C;
            if ((flags & HasLinkTargetIDList) != 0)
                pos += 2 + BitConverter.ToUInt16(b, pos);
            if ((flags & HasLinkInfo) == 0) return "";

            int headerSize = BitConverter.ToInt32(b, pos + 4);
            int infoFlags = BitConverter.ToInt32(b, pos + 8);
            int localBasePathOffset = BitConverter.ToInt32(b, pos + 16);
            int networkLinkOffset = BitConverter.ToInt32(b, pos + 20);
            int suffixOffset = BitConverter.ToInt32(b, pos + 24);
            bool unicode = headerSize >= 0x24; // the Unicode offsets follow when the header is this long

            string suffix = unicode
                ? ReadUnicode(b, pos + BitConverter.ToInt32(b, pos + 32))
                : ReadAnsi(b, pos + suffixOffset);

            string basePath = "";
            if ((infoFlags & VolumeIDAndLocalBasePath) != 0)
            {
                basePath = unicode
                    ? ReadUnicode(b, pos + BitConverter.ToInt32(b, pos + 28))
                    : ReadAnsi(b, pos + localBasePathOffset);
            }
            else if ((infoFlags & CommonNetworkRelativeLinkAndPathSuffix) != 0)
            {
                int net = pos + networkLinkOffset;
                int netNameOffset = BitConverter.ToInt32(b, net + 8);
                basePath = netNameOffset > 0x14
                    ? ReadUnicode(b, net + BitConverter.ToInt32(b, net + 20))
                    : ReadAnsi(b, net + netNameOffset);
                if (suffix != "" && !basePath.EndsWith('\\')) basePath += "\\";
            }
            return basePath + suffix;
        }

        // NUL-terminated string in the system's ANSI code page (Shift_JIS on Japanese Windows).
        private static string ReadAnsi(byte[] b, int start)
        {
            int end = Array.IndexOf(b, (byte)0, start);
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(0).GetString(b, start, end - start);
        }

        // NUL-terminated UTF-16LE string.
        private static string ReadUnicode(byte[] b, int start)
        {
            int end = start;
            while (b[end] != 0 || b[end + 1] != 0) end += 2;
            return Encoding.Unicode.GetString(b, start, end - start);
        }
    }
}
