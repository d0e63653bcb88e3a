/*
 * Reads and writes .lnk files directly in the MS-SHLLINK layout. Create writes a header, a
 * LinkInfo holding the local path in both ANSI and UTF-16, and three StringData entries. Target
 * parses these back, and also skips an ID list, which Create never writes.
 */
using System;
using System.IO;
using System.Text;

namespace FendaDex
{
    // 快捷方式（.lnk，MS-SHLLINK 格式）自己读写：不走 COM、不用 WScript，Windows 上和 Mono 下一样。
    internal static class Shortcut
    {
        static readonly byte[] Clsid = new Guid("00021401-0000-0000-C000-000000000046").ToByteArray();
        /// <summary>
        /// LinkFlags bits, stored at header offset 0x14.
        /// </summary>
        const int HasIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasWorkingDir = 0x10, HasIcon = 0x40, IsUnicode = 0x80;

        // 建快捷方式 lnk → target：起始位置 dir、图标文件 ico、说明 desc
        public static void Create(string lnk, string target, string dir, string ico, string desc)
        {
            byte[] ansi = Encoding.Default.GetBytes(target), uni = Encoding.Unicode.GetBytes(target);
            using (var w = new BinaryWriter(File.Create(lnk)))
            {
                // ShellLinkHeader：属性、三个时间、大小、图标序号都是 0，ShowCommand = 1（正常窗口）
                w.Write(0x4C); w.Write(Clsid); w.Write(HasLinkInfo | HasName | HasWorkingDir | HasIcon | IsUnicode);
                // The 36 zero bytes cover the attributes, three times, file size and icon index.
                // The last 12 are hotkey and reserved fields, which makes the header 0x4C bytes.
                w.Write(new byte[36]); w.Write(1); w.Write(new byte[12]);
                // LinkInfo：头 0x24，VolumeID（固定盘、空卷标），本地路径 ANSI 一份、Unicode 一份（中文、西语的用户目录也不走样），后缀都空
                int vol = 0x24, path = vol + 17, suffix = path + ansi.Length + 1, pathU = suffix + 1, suffixU = pathU + uni.Length + 2;
                w.Write(suffixU + 2); w.Write(0x24); w.Write(1 /*VolumeIDAndLocalBasePath*/);
                w.Write(vol); w.Write(path); w.Write(0); w.Write(suffix); w.Write(pathU); w.Write(suffixU);
                w.Write(17); w.Write(3 /*DRIVE_FIXED*/); w.Write(0); w.Write(0x10); w.Write((byte)0);
                // Writes the ANSI terminator plus an empty one-byte suffix. The int below writes
                // the UTF-16 terminator plus an empty two-byte suffix.
                w.Write(ansi); w.Write((short)0);
                w.Write(uni); w.Write(0);
                // StringData：说明、起始位置、图标，UTF-16，前面是字数
                foreach (string s in new[] { desc, dir, ico }) { w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
                w.Write(0);   // TerminalBlock
            }
        }

        // 快捷方式指向的本地路径（Windows 自己建的也能读）；不是快捷方式、或者里面没有本地路径时返回 null
        public static string Target(string lnk)
        {
            byte[] b = File.ReadAllBytes(lnk);
            if (b.Length < 0x4C || BitConverter.ToInt32(b, 0) != 0x4C) return null;
            for (int i = 0; i < 16; i++) if (b[4 + i] != Clsid[i]) return null;
            int flags = BitConverter.ToInt32(b, 0x14), p = 0x4C;
            // The size field does not count its own two bytes.
            if ((flags & HasIdList) != 0) p += 2 + BitConverter.ToUInt16(b, p);   // 跳过 LinkTargetIDList
            if ((flags & HasLinkInfo) == 0 || (BitConverter.ToInt32(b, p + 8) & 1) == 0) return null;
            // A LinkInfo header of 0x24 or more bytes has the Unicode offset fields. Otherwise the
            // ANSI base path and common suffix are joined.
            if (BitConverter.ToInt32(b, p + 4) >= 0x24 && BitConverter.ToInt32(b, p + 0x1C) != 0)
                return Str(b, p + BitConverter.ToInt32(b, p + 0x1C), Encoding.Unicode);
            return Str(b, p + BitConverter.ToInt32(b, p + 0x10), Encoding.Default) + Str(b, p + BitConverter.ToInt32(b, p + 0x18), Encoding.Default);
        }
        // 以 0 结尾的字符串
        static string Str(byte[] b, int at, Encoding enc)
        {
            int n = enc == Encoding.Unicode ? 2 : 1, e = at;
            while (b[e] != 0 || b[e + n - 1] != 0) e += n;
            return enc.GetString(b, at, e - at);
        }
    }
}
