using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DorveNia
{
    // Desktop and Start Menu icons: .lnk files in the Shell Link binary format, written and read
    // in managed code (no COM, so the same code runs everywhere).
    static class Shortcut
    {
        static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");
        const int HasLinkInfo = 0x02, HasName = 0x04, HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;

        public static void Create(string lnk, string target, string workingDir, string description, string arguments, string icon = null)
        {
            using (var w = new BinaryWriter(File.Create(lnk)))
            {
                // the header: 76 bytes, with the flags that say which parts follow
                int flags = HasLinkInfo | HasName | HasWorkingDir | HasArguments | IsUnicode | (icon != null ? HasIconLocation : 0);
                w.Write(0x4C); w.Write(LinkClsid.ToByteArray()); w.Write(flags);
                w.Write(0);                              // file attributes
                w.Write(new byte[24]);                   // creation, access and write times
                w.Write(0); w.Write(0);                  // file size, icon index
                w.Write(1);                              // show normally
                w.Write(new byte[12]);                   // hot key and reserved
                // the link info: a volume entry and the target's local path (ANSI and Unicode)
                byte[] ansi = Encoding.Default.GetBytes(target + "\0"), uni = Encoding.Unicode.GetBytes(target + "\0");
                const int head = 0x24, volume = 0x11;
                int local = head + volume, suffix = local + ansi.Length, localU = suffix + 1, suffixU = localU + uni.Length;
                w.Write(suffixU + 2); w.Write(head); w.Write(1); // size, header size, "volume and local path"
                w.Write(head); w.Write(local); w.Write(0); w.Write(suffix); w.Write(localU); w.Write(suffixU);
                w.Write(volume); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0); // fixed drive, empty label
                w.Write(ansi); w.Write((byte)0); w.Write(uni); w.Write((short)0);
                // the strings, each a character count and UTF-16 text
                foreach (string s in new[] { description, workingDir, arguments, icon })
                    if (s != null) { w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
                w.Write(0);                              // no extra data
            }
        }

        // { target, working folder, description, arguments, icon location }; null for a part the file lacks.
        public static string[] Read(string lnk)
        {
            byte[] d = File.ReadAllBytes(lnk);
            if (d.Length < 0x4C || BitConverter.ToInt32(d, 0) != 0x4C || new Guid(Sub(d, 4, 16)) != LinkClsid) throw new IOException("not a shortcut file: " + lnk);
            int flags = BitConverter.ToInt32(d, 0x14), at = 0x4C;
            if ((flags & 0x01) != 0) at += 2 + BitConverter.ToUInt16(d, at); // an item list, which this code does not write
            string target = null;
            if ((flags & HasLinkInfo) != 0)
            {
                int head = BitConverter.ToInt32(d, at + 4), local = BitConverter.ToInt32(d, at + 16);
                target = head >= 0x24 ? Zero(d, at + BitConverter.ToInt32(d, at + 28), Encoding.Unicode) : Zero(d, at + local, Encoding.Default);
                at += BitConverter.ToInt32(d, at);
            }
            var parts = new List<string> { target };
            bool uni = (flags & IsUnicode) != 0;
            foreach (int f in new[] { HasName, 0x08, HasWorkingDir, HasArguments, HasIconLocation })
            {
                if ((flags & f) == 0) { if (f != 0x08) parts.Add(null); continue; }
                int n = BitConverter.ToUInt16(d, at) * (uni ? 2 : 1);
                string s = (uni ? Encoding.Unicode : Encoding.Default).GetString(d, at + 2, n);
                at += 2 + n;
                if (f != 0x08) parts.Add(s); // the relative path is skipped
            }
            // stored as description, working folder, arguments, icon; handed out in Create's order
            return new[] { parts[0], parts[2], parts[1], parts[3], parts[4] };
        }

        static byte[] Sub(byte[] d, int at, int n) { var b = new byte[n]; Array.Copy(d, at, b, 0, n); return b; }

        static string Zero(byte[] d, int at, Encoding e)
        {
            int step = e == Encoding.Unicode ? 2 : 1, end = at;
            while (end + step <= d.Length && (d[end] != 0 || (step == 2 && d[end + 1] != 0))) end += step;
            return e.GetString(d, at, end - at);
        }
    }
}
