using System.Text;
using System.Text.RegularExpressions;

namespace Uncharted.Logic;

/// A Windows shortcut (.lnk) written straight in the Shell Link format (MS-SHLLINK),
/// without the shell's COM objects, so a shortcut can be made wherever the launcher runs.
/// Off Windows, the desktop's own launcher file stands beside the asked name instead.
public static class ShellLink
{
    public static void Create(string lnk, string target, string args, string workDir, string icon, int iconIndex)
    {
        if (!OperatingSystem.IsWindows())
        {
            // A freedesktop desktop entry with its run bit; the target is quoted as Exec asks.
            string entry = Path.ChangeExtension(lnk, ".desktop");
            File.WriteAllText(entry, $"[Desktop Entry]\nType=Application\nName={Path.GetFileNameWithoutExtension(lnk)}\n" +
                $"Exec=\"{Regex.Replace(target, @"[""`$\\]", @"\$0")}\" {args}".TrimEnd() + $"\nPath={workDir}\n");
            File.SetUnixFileMode(entry, File.GetUnixFileMode(entry) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            return;
        }
        using var w = new BinaryWriter(File.Create(lnk));
        // ShellLinkHeader: its size, the link class id, then the flags HasLinkInfo, HasWorkingDir,
        // HasArguments, HasIconLocation and IsUnicode.
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x02 | 0x10 | 0x20 | 0x40 | 0x80);
        w.Write(0);                  // file attributes
        w.Write(new byte[24]);       // creation, access and write times
        w.Write(0);                  // file size
        w.Write(iconIndex);
        w.Write(1);                  // show normal
        w.Write(new byte[12]);       // hot key and reserved
        // LinkInfo: a fixed drive and the target as its local base path, in ANSI and, since the
        // header is 0x24 bytes, in Unicode too; both path suffixes are empty.
        byte[] ansi = Encoding.ASCII.GetBytes(target), wide = Encoding.Unicode.GetBytes(target);
        int basePath = 0x24 + 17, suffix = basePath + ansi.Length + 1, wideBase = suffix + 1, wideSuffix = wideBase + wide.Length + 2;
        foreach (int field in new[] { wideSuffix + 2, 0x24, 1, 0x24, basePath, 0, suffix, wideBase, wideSuffix })
            w.Write(field);
        // VolumeID: its size, DRIVE_FIXED, no serial, and an empty label right after it.
        foreach (int field in new[] { 17, 3, 0, 0x10 })
            w.Write(field);
        w.Write((byte)0);
        w.Write(ansi);
        w.Write((short)0);           // the ANSI path's end and the empty suffix
        w.Write(wide);
        w.Write(0);                  // the Unicode path's end and the empty suffix
        // StringData: counted UTF-16 strings without an end mark, then the terminal block.
        foreach (string s in new[] { workDir, args, icon })
        {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
        w.Write(0);
    }
}
