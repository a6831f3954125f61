using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Uncharted.Logic;

namespace Uncharted.Launcher;

/// <summary>No window: the game started from a desktop shortcut, and messages.</summary>
internal static class Headless
{
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint h, string text, string caption, uint flags);

    /// <summary>The version this launcher was built as: the release the port folder holds, else the build's stamp.</summary>
    public static string PortVersion(Paths p)
    {
        // A leading v or V is dropped (ReleaseName does it for the release file), so a tag "v1.2" would read "1.2".
        return Versions.ReleaseName(p.PortDir) ?? "ci/linux-test".TrimStart('v', 'V');
    }

    /// <summary>A message: a box on Windows, the terminal elsewhere.</summary>
    public static void Message(string text, bool error = true)
    {
        // 0x10 shows the error icon and 0x40 the information icon.
        if (OperatingSystem.IsWindows()) MessageBoxW(0, text, "Uncharted", error ? 0x10u : 0x40u);
        else Console.Error.WriteLine(text);
    }

    /// <summary>Launch the game from the manager's last run and wait for it to end.</summary>
    public static int Play(Paths p, string[] args)
    {
        // Only a failed repair is shown; other results pass silently.
        if (Versions.RepairInterrupted(p.PortDir) is { } rep && rep.Contains("could not"))
            Message(rep);
        var cfg = LauncherSettings.Load(p);
        var s = cfg.S;

        // A shortcut may ask for a specific game: "--play precursors".
        var asked = args.SkipWhile(a => a != "--play").Skip(1)
            .Select(a => a.TrimStart('/', '-').ToLowerInvariant()).FirstOrDefault(Tables.GameKeys.Contains);
        var saved = GameFiles.Str(s, "start");
        if (asked is not null) s["start"] = asked;
        var start = GameFiles.Str(s, "start");
        if (!GameFiles.Available(s, start))
        {
            if (!AskGameFolder(s, start)) return 0;
            // The chosen folder is saved; a game asked for on the command line is not saved as the start game.
            s["start"] = saved;
            // A failed save is ignored, and the run still uses the folder held in memory.
            try { cfg.Save(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            s["start"] = start;
        }
        var logPath = GameEnv.LogLocation(p, s).Dir;
        using var log = GameEnv.OpenRunLog(logPath);
        GameEnv.WriteLogText(log, GameEnv.LogHeader(p, s, PortVersion(p)));
        var env = GameEnv.Build(p, s, null, 0);
        using var run = GameRun.Start(p, env);
        var done = new ManualResetEventSlim(); var code = 0;
        // Log writes are locked so two lines never interleave in the file: lines arrive on the
        // reader threads.
        run.OnLine += line =>
        {
            // Progress lines stay out of the log.
            if (!line.StartsWith("PREP "))
                lock (log) GameEnv.WriteLogText(log, line);
            // A missing or closed console must not stop the run.
            try { Console.Out.Write(line); } catch { }
        };
        // Both handlers are attached before Begin, so no line or exit is missed. The code is set
        // before the wait is released.
        run.OnExit += c => { code = c; done.Set(); };
        run.Begin();
        done.Wait();
        return code;
    }

    /// <summary>Put <paramref name="folder"/> where <paramref name="key"/> would look for it, by the same rules.</summary>
    public static bool PlaceGameFolder(JsonObject s, string folder, string key)
    {
        // A blank folder is refused before any test.
        if ((folder = folder.Trim()).Length == 0) return false;
        // The shared game_dir is tried before the per-game entry. The first one that makes the
        // game available is kept.
        foreach (var name in new[] { "game_dir", "game_dir_" + key })
        {
            var t = (JsonObject)s.DeepClone();                 // no mutation while this is asked
            // Both entries are cleared in the copy so that only the candidate decides.
            t["game_dir"] = "";
            t["game_dir_" + key] = "";
            t[name] = folder;
            if (GameFiles.Available(t, key))
            {
                s[name] = folder;
                // The per-game entry is emptied so that s matches the copy that passed.
                if (name == "game_dir") s["game_dir_" + key] = "";
                return true;
            }
        }
        return false;
    }

    private static bool AskGameFolder(JsonObject s, string key)
    {
        // Play then returns 0 without starting the game.
        if (!OperatingSystem.IsWindows()) return false;   // a terminal cannot pick a folder
        while (true)
        {
            var folder = FolderPicker.Pick(0, "Uncharted: The folder with eboot.bin");
            if (folder is null) return false;
            if (PlaceGameFolder(s, folder, key)) return true;
            Message("Choose the game folder with eboot.bin.");
        }
    }
}
