using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Uncharted.Logic;
using Uncharted.Launcher.Host;

namespace Uncharted.Launcher;

internal static class Program
{
    /// <summary>
    /// setenv changes the process environment that native GTK reads. On Unix,
    /// Environment.SetEnvironmentVariable changes only .NET's own copy.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int NativeSetenv(string name, string value, int overwrite);

    [STAThread]
    private static int Main(string[] args)
    {
        // Paths found with no overrides, used for every check before the settings are read.
        var probe = new Paths(null, null);               // the install as it is, whether a game is there or not

        // The test build works the same way the game environment keeps its own files: under UNCHARTED_TEST_ROOT.
        var root = Environment.GetEnvironmentVariable("UNCHARTED_TEST_ROOT");
        string dataDir, dataSource;
        // The test root takes precedence, and a saved user_dir is then never read.
        if (!string.IsNullOrEmpty(root))
        {
            dataDir = Path.Combine(Path.GetFullPath(root), "launcher");
            dataSource = "UNCHARTED_TEST_ROOT";
            Directory.CreateDirectory(dataDir);
        }
        else
            (dataDir, dataSource) = LauncherData.Choose("", probe.UserDir, LauncherData.Fallback());
        // The log opens before the settings are read, so its first lines land in the first choice
        // of folder.
        Log.FilePath = Path.Combine(dataDir, "launcher.log");
        Log.Write("start " + string.Join(' ', args));

        // The saves manager's folder is one of the game's settings, and the game may live anywhere on the
        // machine, so the settings are read here, by the rules every tool uses.
        if (string.IsNullOrEmpty(root))
        {
            var savedWhere = LauncherData.PeekUserDir(probe.ConfigFile);
            if (savedWhere is { Length: > 0 })
            {
                var (resolved, resolvedSource) = LauncherData.Choose(savedWhere, probe.UserDir, LauncherData.Fallback());
                // Full paths are compared without regard to case; only a real change moves the
                // log.
                if (!string.Equals(Path.GetFullPath(resolved), Path.GetFullPath(dataDir), StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write($"launcher data: the saves folder is elsewhere (user_dir): moving to {resolved}");
                    (dataDir, dataSource) = (resolved, resolvedSource);
                    // The new file is rotated on its own. Earlier lines stay in the first file.
                    Log.FilePath = Path.Combine(dataDir, "launcher.log");
                }
            }
        }
        Log.Write($"launcher data: {dataDir} ({dataSource})");

        // What to start, and what the updater asks for, as each tool needs it.
        if (args.Length >= 2 && args[0] == "--print-env") return PrintEnv(probe, args);
        // args[4] is a process id to wait for; a non-number gives 0.
        if (args.Length == 5 && args[0] == "--switch-version")
        {
            var lease = Instances.Join("switch", args[1]);
            var wait = int.TryParse(args[4], out var w) ? w : 0;
            Instances.SignalReady("switch", args[1], wait);
            // The lease is dropped just before the installed launcher is started.
            return Versions.SwitchVersion(args[1], args[2], args[3], wait,
                t => { Headless.Message(t); },
                t => { lease.Dispose(); StartInstalled(t); },
                WaitForProcess);
        }

        var port = Instances.Installation(probe.PortDir);

        // A game being started takes no window, so that a version change beside it is refused rather than raced.
        if (args.Contains("--play"))
        {
            // A shortcut start during a switch exits with 1 and a message instead of starting the
            // game.
            if (Instances.Held("switch", port))
            {
                Log.Write("--play: a switch is in progress");
                Headless.Message("A version change or an update of the port is in progress. The launcher opens by itself when it is done.");
                return 1;
            }
            return Headless.Play(probe, args);
        }
        // Run from a shortcut once the port cannot start: reinstall the version the launcher knows.
        if (args.Length >= 1 && args[0] == "--repair")
        {
            // Without a folder argument, the running installation is repaired.
            var folder = args.Length > 1 ? Path.GetFullPath(args[1]) : port;
            if (Instances.Held("switch", folder))
            {
                Console.Out.WriteLine("A version change or an update of the port is in progress. The launcher opens by itself when it is done.");
                return 1;
            }
            var rep = Versions.RepairInterrupted(folder);
            Console.Out.WriteLine(rep ?? "nothing to repair");
            // Exits with 1 only when the repair reports "could not". Nothing to repair exits with
            // 0.
            return rep is { } r && r.Contains("could not") ? 1 : 0;
        }

        // One window per installation.
        Environment.SetEnvironmentVariable("UNCHARTED_HANDOVER_PID", null);
        using var instance = Instances.Claim("window", port);
        // Null means another window holds this installation, so this one exits with 0.
        if (instance is null)
        {
            Log.Write("another launcher window is open on this installation: brought forward");
            return 0;
        }

        // A version change beside a closed window is finished behind that message, not beside a second window.
        if (Instances.Held("switch", port))
        {
            Log.Write("a switch or update is in progress: no window");
            Headless.Message("A version change or an update of the port is in progress. The launcher opens by itself when it is done.", error: false);
            return 0;
        }

        var devtools = args.Contains("--devtools") || Environment.GetEnvironmentVariable("UNCHARTED_DEVTOOLS") == "1";
        var content = new Content();
        // A dark GTK theme unless one is set.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GTK_THEME")))
            NativeSetenv("GTK_THEME", "Adwaita:dark", 1);
        // Check the host libraries before anything calls into them, so that a missing one gets a clear message.
        foreach (var lib in new[] { "libgtk-3.so.0", "libwebkit2gtk-4.1.so.0" })
            if (!NativeLibrary.TryLoad(lib, out _))
            {
                Log.Write("missing " + lib);
                Console.Error.WriteLine("The Uncharted launcher needs " + lib + " (GTK 3 and WebKitGTK 4.1).");
                // Exit code 4 means a host library is missing.
                return 4;
            }
        // The webview's data lives under the launcher data folder, so it moves with user_dir.
        IHost host = new LinuxHost(content, Path.Combine(dataDir, "webview"), devtools);
        Log.Write($"port {probe.PortDir} (packaged: {probe.Frozen}), settings {probe.ConfigFile}");

        var backend = new Backend(host, content, probe, dataDir);
        if (host is LinuxHost lh) lh.DevicesChanged = backend.DevicesChanged;
        Log.Write("backend ready; opening the window");
        host.Message += backend.OnMessage;
        host.Run();
        // The window claim is released as soon as the window closes, before the backend shuts
        // down.
        instance.Dispose();
        backend.Shutdown();
        Log.Write("end");
        return 0;
    }

    /// <summary>Start the installed launcher after a switch.</summary>
    private static void StartInstalled(string target)
    {
        // The launcher executable is preferred, with Uncharted.exe as the fallback.
        var run = Path.Combine(target, "UnchartedLauncher.exe");
        Process.Start(new ProcessStartInfo(File.Exists(run) ? run : Path.Combine(target, "Uncharted.exe"))
        { WorkingDirectory = target, UseShellExecute = false });
    }

    private static void WaitForProcess(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // Waits at most 60 seconds. A process already gone throws, and the call returns at
            // once.
            p.WaitForExit(60000);
        }
        catch { }
    }

    /// <summary>Write the game's environment for the manager's scripts to read, so that what a shell runs never drifts away from the launcher.</summary>
    private static int PrintEnv(Paths paths, string[] args)
    {
        var s = LauncherSettings.Load(paths).S;
        // Returns the value after a flag. A flag that is absent or comes last gives null.
        static string? From(string name, ref string[] a)
        { var k = Array.IndexOf(a, name); return k >= 0 && k + 1 < a.Length ? a[k + 1] : null; }

        // An empty --start keeps the saved start game.
        if (From("--start", ref args) is { Length: > 0 } start) s["start"] = start;
        // A missing or non-numeric --vram passes 0.
        var vram = int.TryParse(From("--vram", ref args), out var v) ? v : 0;
        var env = GameEnv.Build(paths, s, null, vram);
        if (args.Contains("--collection")) env.Remove("BB_SKIP_COLLECTION_MENU");

        // The prepare step builds the assets of the variant the run uses.
        if (args.Contains("--prepare"))
        {
            env["BB_PREPARE_ONLY"] = "1";
            // TryAdd keeps a BB_VARIANT_SHIP already in the environment.
            if (Shaders.List(paths, GameFiles.Str(s, "start")) is (var ship, _))
                env.TryAdd("BB_VARIANT_SHIP", ship);
        }

        // The game's own key bindings, read where the engine writes them, for the input helper's view of them.
        var ini = ""; try { ini = File.ReadAllText(paths.InputIniPath).Replace("\r\n", "\n"); } catch { }
        // input_ini is empty when the file cannot be read, and always has \n line endings.
        var doc = new JsonObject
        {
            ["env"] = new JsonObject(env.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
            ["input_ini"] = ini,
            ["log_header"] = GameEnv.LogHeader(paths, s, Headless.PortVersion(paths)),
        };
        // Non-ASCII characters are written escaped.
        File.WriteAllText(args[1], doc.ToJsonString());
        return 0;
    }
}
