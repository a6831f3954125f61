using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace Uncharted.Logic;

/// <summary>
/// Builds the zip a player attaches to a problem report.
/// </summary>
public static class Report
{
    /// <summary>
    /// The files a "my game won't start" report needs, zipped into
    /// <paramref name="toFolder"/>: the game's recent logs, the port's
    /// settings, the launcher's settings and log, the crash dump with the
    /// user's names masked, and a summary of the system. Every text is
    /// scrubbed of the user's paths and names. Saves and the install
    /// folders are left out.
    /// </summary>
    public static string Make(Paths p, JsonObject s, string version,
                              string launcherLog, int vramMib, string toFolder)
    {
        Directory.CreateDirectory(toFolder);
        // Local time to the minute: two reports in the same minute share a name.
        var zipPath = Path.Combine(toFolder, $"uncharted-report-{DateTime.Now:yyyy-MM-dd_HHmm}.zip");
        if (File.Exists(zipPath))
            File.Delete(zipPath);  // made in the same minute: replaced
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);

        var logs = GameEnv.LogLocation(p, s).Dir;
        // The newest log, then up to four older ones. AddEntry skips any that are missing.
        AddEntry(Path.Combine(logs, "last_run.log"), "last_run.log", null, zip);
        for (int i = 1; i < 5; i++)
            AddEntry(Path.Combine(logs, $"last_run.{i}.log"), $"last_run.{i}.log", null, zip);
        AddEntry(p.IniPath, "bbport.ini", null, zip);
        AddEntry(p.InputIniPath, "input.ini", null, zip);
        // Settings are trimmed by SettingsForReport first, then scrubbed like every text.
        AddEntry(p.ConfigFile, "launcher_settings.json", SettingsForReport, zip);
        AddEntry(launcherLog, "launcher.log", null, zip);
        AddEntry(Versions.SwitchLogPath, "uncharted-switch.log", null, zip);
        AddEntry(Path.Combine(p.PortDir, "commit.txt"), "commit.txt", null, zip);
        AddEntry(Path.Combine(p.PortDir, Versions.ReleaseFile), "release.txt", null, zip);

        var dump = Path.Combine(logs, "crash.dmp");
        DateTime? dumpWritten = null;
        try
        {
            if (File.Exists(dump))
            {
                // A dump carries the user's and the machine's names in raw
                // bytes; those are masked before it goes in. Shared read:
                // the game may still hold the file open.
                byte[] dumpData;
                using (var fs = new FileStream(dump, FileMode.Open, FileAccess.Read,
                                               FileShare.ReadWrite | FileShare.Delete))
                {
                    dumpData = new byte[fs.Length];
                    // If the file shrinks meanwhile, ReadExactly throws EndOfStreamException, an
                    // IOException, and the dump is left out before any entry is made.
                    fs.ReadExactly(dumpData);
                }
                // The dump is raw bytes, so it gets MaskBinary rather than Clean.
                Privacy.MaskBinary(dumpData);
                using var output = zip.CreateEntry("crash.dmp", CompressionLevel.Optimal).Open();
                output.Write(dumpData);
                // Set only after the bytes are written, so system.txt names a dump only when the
                // zip holds one.
                dumpWritten = File.GetLastWriteTime(dump);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable dump is left out.
        }

        var info = new StringBuilder();
        info.AppendLine($"Port: {version} in {p.PortDir}");
        info.AppendLine(dumpWritten is { } at
            ? $"Crash dump: crash.dmp written {at:yyyy-MM-dd HH:mm:ss}"
            : "Crash dump: none");
        info.AppendLine($"Windows: {Environment.OSVersion.VersionString}, {Environment.ProcessorCount} CPU threads, {(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")}");
        if (SystemInfo.DisplayMode() is { } mode)
            info.AppendLine($"Main display: {mode.Width} x {mode.Height} at {mode.Hz} Hz");
        var card = vramMib > 0 ? $"Graphics card memory: {vramMib} MiB"
                               : "Graphics card memory: not known (integrated or not detected)";
        info.AppendLine(card);

        // Each game's installed version, game code and shader state.
        foreach (var slot in Tables.GameKeys)
        {
            var installed = GameFiles.Info(GameFiles.GameFolder(s, slot));
            info.AppendLine($"{slot}: " + (installed is null ? "no game folder"
                : $"{installed.Id} {installed.Version}, game code {GameFiles.GameCode(s, slot) ?? "?"}, shaders prepared: {(Shaders.Prepared(p, s, slot) is { } pr ? pr.ToString() : "no list")}"));
        }

        // system.txt goes through Clean too, which scrubs the port folder path in it.
        AddText("system.txt", info.ToString(), zip);
        return zipPath;
    }

    /// <summary>
    /// The launcher settings without the window position, and with each
    /// chosen picture path (the art_ keys other than art_crops) replaced
    /// by a note.
    /// </summary>
    public static string SettingsForReport(string text)
    {
        JsonObject o;
        // Settings that do not parse go in as they are; AddText still scrubs them.
        try { o = LauncherSettings.ParseObject(text); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
                                      or ArgumentException or InvalidOperationException)
        { return text; }
        o.Remove("window_place");
        // The keys are copied first because o is changed inside the loop.
        foreach (var k in o.Select(kv => kv.Key).Where(k => k.StartsWith("art_") && k != "art_crops").ToList())
            if (o[k] is JsonValue v && v.TryGetValue<string>(out var p) && p.Length > 0)
                o[k] = "(a picture of your own)";
        return o.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    private static void AddEntry(string? file, string name, Func<string, string>? edit, ZipArchive zip)
    {
        string text;
        try
        {
            // A null path makes File.Exists false, so the entry is skipped.
            if (!File.Exists(file))
                return;
            // The game rewrites its own logs while the launcher may read
            // them; a lock at that moment is no reason to lose the rest.
            using var reader = new StreamReader(new FileStream(
                file!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete),
                new UTF8Encoding(false), true);
            text = reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }
        // The edit runs on the raw text; Privacy.Clean runs afterwards in AddText.
        AddText(name, edit?.Invoke(text) ?? text, zip);
    }

    private static void AddText(string name, string text, ZipArchive zip)
    {
        using var writer = new StreamWriter(
            zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(Privacy.Clean(text));
    }
}
