using System;
using System.IO;
using System.Text;

namespace EltaRen
{
    /// <summary>
    /// Reads the target of a .lnk file from its LinkInfo (the Shell Link binary file format): the
    /// local base path followed by the common path suffix. Path is empty when the link has no local
    /// target.
    /// </summary>
    public class WindowsShortcut
    {
        public string Path { get; private set; } = "";

        public void Load(string lnkPath)
        {
            byte[] data = File.ReadAllBytes(lnkPath);
            int linkFlags = BitConverter.ToInt32(data, 0x14);
            int linkInfo = 0x4C;
            if ((linkFlags & 0x1) != 0)
                linkInfo += 2 + BitConverter.ToUInt16(data, linkInfo);
            Path = "";
            if ((linkFlags & 0x2) == 0 || (BitConverter.ToInt32(data, linkInfo + 8) & 0x1) == 0)
                return;
            bool unicode = BitConverter.ToInt32(data, linkInfo + 4) >= 0x24;
            int basePath = BitConverter.ToInt32(data, linkInfo + (unicode ? 0x1C : 0x10));
            int suffix = BitConverter.ToInt32(data, linkInfo + (unicode ? 0x20 : 0x18));
            Path = ReadString(data, linkInfo + basePath, unicode) + ReadString(data, linkInfo + suffix, unicode);
        }

        private static string ReadString(byte[] data, int offset, bool unicode)
        {
            int end = offset;
            while (data[end] != 0 || (unicode && data[end + 1] != 0))
                end += unicode ? 2 : 1;
            return (unicode ? Encoding.Unicode : Encoding.Default).GetString(data, offset, end - offset);
        }
    }
}
