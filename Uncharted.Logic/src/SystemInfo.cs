using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Uncharted.Logic;

/// <summary>The machine's display and graphics memory, for the page's warnings and the report.</summary>
public static class SystemInfo
{
    /// <summary>The main display's current mode (width, height, refresh rate); null when it cannot be read.</summary>
    public static (int Width, int Height, int Hz)? DisplayMode() =>
        ParseXrandr(Xrandr()).FirstOrDefault(m => m.Current) is { Current: true } m ? (m.Width, m.Height, m.Hz) : null;

    /// <summary>The main display's modes; empty when they are not known.</summary>
    public static List<(int Width, int Height)> DisplayModes() =>
        ParseXrandr(Xrandr()).Select(m => (m.Width, m.Height)).Distinct().ToList();

    /// <summary>The modes of the main display in <c>xrandr --current</c>'s text: the primary output's, else the first
    /// connected one's. Current is the mode marked <c>*</c>, and Hz is its rate (0 on the others).</summary>
    public static List<(int Width, int Height, int Hz, bool Current)> ParseXrandr(string? text)
    {
        List<(int, int, int, bool)>? modes = null, first = null, primary = null;
        foreach (var line in (text ?? "").Split('\n'))
        {
            // An output's line starts at the margin and its modes follow, indented.
            if (!line.StartsWith(' '))
            {
                modes = line.Contains(" connected") ? [] : null;
                first ??= modes;
                if (line.Contains(" connected primary")) primary = modes;
                continue;
            }
            var m = Regex.Match(line, @"^\s+(\d+)x(\d+)\S*\s+(.*)");
            if (modes is null || !m.Success) continue;
            // The rates follow the size; the one in use carries a *.
            var now = Regex.Match(m.Groups[3].Value, @"([\d.]+)\*");
            modes.Add((int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                now.Success ? (int)Math.Round(double.Parse(now.Groups[1].Value, CultureInfo.InvariantCulture)) : 0, now.Success));
        }
        return primary ?? first ?? [];
    }

    /// <summary>xrandr's text; null when it is not installed or cannot reach a display.</summary>
    static string? Xrandr()
    {
        try
        {
            using var x = Process.Start(new ProcessStartInfo("xrandr", "--current")
                { RedirectStandardOutput = true, RedirectStandardError = true })!;
            var text = x.StandardOutput.ReadToEnd();
            x.WaitForExit();
            return x.ExitCode == 0 ? text : null;
        }
        catch (Win32Exception)
        {
            return null;
        }
    }

    /// <summary>Graphics memory in MiB: BB_GPU_VRAM_MIB when it holds a number, else the largest card's on Linux;
    /// 0 when unknown.</summary>
    public static int DetectVram(Paths p)
    {
        if (int.TryParse(p.GetEnv("BB_GPU_VRAM_MIB"), out var set)) return set;
        const string drm = "/sys/class/drm";
        if (!OperatingSystem.IsLinux() || !Directory.Exists(drm)) return 0;
        long most = 0;
        // The cards' entries are links, so they are listed as entries rather than folders; a card
        // without the file (its connectors, or a driver that does not say) is passed over.
        foreach (var card in Directory.EnumerateFileSystemEntries(drm, "card*"))
        {
            try { most = Math.Max(most, long.Parse(File.ReadAllText(Path.Combine(card, "device", "mem_info_vram_total")).Trim())); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException) { }
        }
        return (int)(most >> 20);
    }
}
