using Microsoft.Win32;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;

namespace Uncharted.Logic;

/// <summary>Reads and writes Steam's binary shortcuts.vdf and finds Steam's user folders.</summary>
public static class Steam
{
    private const byte MAP = 0x00, STRING = 0x01, INT32 = 0x02, UINT64 = 0x07, END = 0x08;

    private static byte[] CString(byte[] d, ref int at)
    {
        // Strings are zero-terminated. The returned bytes exclude the zero, and at moves past it.
        var end = Array.IndexOf(d, (byte)0, at); if (end < 0) throw new InvalidDataException("unterminated string in shortcuts.vdf");
        var s = d[new Range(at, end)]; at = end + 1; return s;
    }

    private static int Take(byte[] d, ref int at, int size)
    {
        // Returns where the number starts and moves past it. A short tail throws instead of
        // reading out of range.
        if (d.Length - at < size) throw new InvalidDataException("shortcuts.vdf ends inside a number");
        var v = at; at += size; return v;
    }

    const int MaxDepth = 16;   // Steam's

    /// <summary>Kinds MAP=0 STRING=1 INT32=2 UINT64=7.</summary>
    public sealed record Item(byte Kind, string Key, object Value, byte[]? KeyBytes = null);
    public sealed class Raw(byte[] bytes) { public readonly byte[] Bytes = bytes; public override string ToString() => Encoding.UTF8.GetString(Bytes); }

    public static List<Item> Parse(byte[] d, ref int at, int depth = 0)
    {
        // Each nested map adds one level, so input nested deeper than MaxDepth is rejected before
        // recursion grows.
        if (depth > MaxDepth) throw new InvalidDataException("shortcuts.vdf is nested deeper than Steam's");
        var list = new List<Item>();
        while (at < d.Length)
        {
            var kind = d[at++];
            // END closes the current map and returns to the caller. The root may instead just run
            // out of bytes.
            if (kind == END) return list;
            var keyBytes = CString(d, ref at);
            object value = kind switch
            {
                MAP => Parse(d, ref at, depth + 1),
                STRING => new Raw(CString(d, ref at)),    // kept as raw bytes so a lossy decode never re-encodes differently
                INT32 => BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(Take(d, ref at, 4))),
                UINT64 => BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(Take(d, ref at, 8))),
                _ => throw new InvalidDataException($"unknown field type {kind} in shortcuts.vdf"),
            };
            list.Add(new(kind, Encoding.UTF8.GetString(keyBytes), value, keyBytes));   // dump writes the same bytes back
        }
        return list;
    }

    public static byte[] Dump(List<Item> items)
    {
        var o = new MemoryStream();
        foreach (var it in items)
        {
            o.WriteByte(it.Kind);
            o.Write(it.KeyBytes ?? Encoding.UTF8.GetBytes(it.Key));
            o.WriteByte(0);
            switch (it.Kind)
            {
                // Nested maps are closed with END here, but the list handed to Dump is not, so the
                // caller ends the root.
                case MAP: o.Write(Dump((List<Item>)it.Value)); o.WriteByte(END); break;
                case STRING: o.Write(it.Value is Raw rw ? rw.Bytes : Encoding.UTF8.GetBytes(it.Value.ToString() ?? "")); o.WriteByte(0); break;
                case INT32: o.Write(BitConverter.GetBytes((int)it.Value)); break;
                case UINT64: o.Write(BitConverter.GetBytes((ulong)it.Value)); break;
            }
        }
        return o.ToArray();
    }

    /// <summary>Steam's appid for a non-Steam shortcut: deterministic CRC32 of exe + name, high bit set.</summary>
    public static uint ShortcutId(string exe, string name) => Crc32(Encoding.UTF8.GetBytes(exe + name)) | 0x80000000;

    private static uint Crc32(byte[] data)
    {
        // Reflected CRC-32 with polynomial 0xEDB88320, starting and ending with an all-ones XOR.
        uint crc = 0xFFFFFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return crc ^ 0xFFFFFFFF;
    }

    /// <summary>A fresh shortcut entry; on update only LastPlayTime and tags carry over from the old one.</summary>
    private static List<Item> Entry(string name, string exe, string startDir, string icon, string options) => [
        new(INT32, "appid", (int)ShortcutId($"\"{exe}\"", name)),
        new(STRING, "AppName", name), new(STRING, "Exe", $"\"{exe}\""), new(STRING, "StartDir", $"\"{startDir}\""),
        new(STRING, "icon", icon), new(STRING, "ShortcutPath", ""), new(STRING, "LaunchOptions", options),
        new(INT32, "IsHidden", 0), new(INT32, "AllowDesktopConfig", 1), new(INT32, "AllowOverlay", 1),
        new(INT32, "OpenVR", 0), new(INT32, "Devkit", 0), new(STRING, "DevkitGameID", ""), new(INT32, "DevkitOverrideAppID", 0),
        new(INT32, "LastPlayTime", 0), new(STRING, "FlatpakAppID", ""), new(MAP, "tags", new List<Item>()),
    ];

    /// <summary>Adds or updates the shortcut for <paramref name="exe" />; <paramref name="replaces" /> lists older exe paths whose shortcut is taken over. Returns "added" or "updated".</summary>
    public static string AddShortcut(string vdfPath, string name, string exe, string startDir, string icon,
        string options = "", IEnumerable<string>? replaces = null)
    {
        var data = File.Exists(vdfPath) ? File.ReadAllBytes(vdfPath) : [];
        var at = 0;
        // A missing or empty file starts an empty root, and a shortcuts map is added below.
        var root = data.Length != 0 ? Parse(data, ref at) : [];
        var shortcuts = root.FirstOrDefault(i => i.Kind == MAP && i.Key.Equals("shortcuts", StringComparison.OrdinalIgnoreCase))?.Value as List<Item>;
        if (shortcuts == null)
        {
            shortcuts = [];
            root.Add(new(MAP, "shortcuts", shortcuts));
        }

        // The appid is computed from the quoted exe, and the unchecked int cast stores the set
        // high bit as a negative number.
        var entry = Entry(name, exe, startDir, icon, options);
        // Stored Exe values are quoted, so targets are quoted and lower-cased to match HasExe's
        // lower-cased comparison.
        HashSet<string> targets = [.. new[] { exe }.Concat(replaces ?? []).Select(x => $"\"{x}\"".ToLowerInvariant())];
        var result = "added";
        // A shortcut with the exe itself wins; replaces only matches when none has it.
        var i = shortcuts.FindIndex(e => HasExe(e, $"\"{exe}\"".ToLowerInvariant()));
        if (i < 0)
            i = shortcuts.FindIndex(e => targets.Any(t => HasExe(e, t)));
        if (i >= 0)
        {
            // Play time and tags are kept from the old entry.
            var old = ((List<Item>)shortcuts[i].Value)
                .GroupBy(f => f.Key.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.Last());
            // Duplicate keys in the old entry resolve to the last one, and kept fields stay in the
            // fresh entry's order.
            string[] kept = ["lastplaytime", "tags"];
            // The entry keeps its old key, so its position among the shortcuts is unchanged.
            shortcuts[i] = new(MAP, shortcuts[i].Key, entry.Select(f => kept.Contains(f.Key.ToLowerInvariant()) && old.TryGetValue(f.Key.ToLowerInvariant(), out var o) ? o : f).ToList());
            result = "updated";
        }
        else shortcuts.Add(new(MAP, shortcuts.Count.ToString(), entry));

        // Only the first run writes a backup, so .bak keeps the file as it was before any change.
        if (data.Length != 0 && !File.Exists(vdfPath + ".bak"))
            File.WriteAllBytes(vdfPath + ".bak", data);
        Directory.CreateDirectory(Path.GetDirectoryName(vdfPath)!);   // fresh SteamID folder with no shortcuts.vdf yet
        var dest = vdfPath + Store.TempSuffix;
        using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // Dump leaves the root map open, hence the trailing END. Flush(true) reaches the disk
            // before the move replaces the file.
            fs.Write([.. Dump(root), END]); fs.Flush(true);
        }
        File.Move(dest, vdfPath, true);
        return result;
    }

    /// <summary>Steam's folder from the registry, re-read each call; null when missing.</summary>
    public static string? Folder()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // A path comes back only when the folder exists, and any registry error also gives
            // null.
            return key?.GetValue("SteamPath") is string p && Directory.Exists(p) ? Path.GetFullPath(p) : null;
        }
        catch { return null; }
    }

    /// <summary>The config folders of every Steam user, skipping the "0" folder.</summary>
    public static List<string> UserConfigs(string steam)
    {
        var users = Path.Combine(steam, "userdata");
        // Only all-digit folder names count, and ordinal sorting keeps the order the same across
        // runs.
        return !Directory.Exists(users) ? [] :
            [.. Directory.EnumerateDirectories(users)
                .Where(d => Path.GetFileName(d).All(char.IsAsciiDigit) && Path.GetFileName(d) != "0")
                .OrderBy(d => d, StringComparer.Ordinal).Select(d => Path.Combine(d, "config"))];
    }

    /// <summary>Whether a Steam process is running; Steam rewrites shortcuts.vdf once it exits.</summary>
    public static bool Running() => Process.GetProcessesByName("steam").Length != 0;

    /// <summary>
    /// Non-map entries never match. Stored values are lower-cased, so t must be lower-case and
    /// quoted.
    /// </summary>
    internal static bool HasExe(Item e, string t) => e.Kind == MAP
        && ((List<Item>)e.Value).Any(f => f.Key.Equals("exe", StringComparison.OrdinalIgnoreCase)
            && f.Value.ToString()!.ToLowerInvariant() == t);
}
