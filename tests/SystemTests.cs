using System.Text.Json.Nodes;
using Uncharted.Logic;

[Collection("GameFiles")]   // its Paths set the static GameFiles.IndexDir too
public class SystemTests
{
    static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "systemtests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // run.py in a port folder of its own, started as the window starts the game; onLine may act on each line.
    static (List<string> Lines, int? Code, GameRun Run) Play(string script, Action<GameRun, string>? onLine = null)
    {
        var port = TempDir();
        File.WriteAllText(Path.Combine(port, "run.py"), script);
        var p = new Paths(port, new Dictionary<string, string> { ["UNCHARTED_PYTHON"] = "python3", ["BB_DATA_DIR"] = port });
        var env = new Dictionary<string, string> { ["PATH"] = Environment.GetEnvironmentVariable("PATH")!, ["X"] = "given" };
        var lines = new List<string>();
        var exit = new TaskCompletionSource<int>();
        var run = GameRun.Start(p, env);
        run.OnLine += l => { lock (lines) lines.Add(l); onLine?.Invoke(run, l); };
        run.OnExit += c => exit.TrySetResult(c);
        run.Begin();
        int? code = exit.Task.Wait(TimeSpan.FromSeconds(15)) ? exit.Task.Result : null;
        // Released only once the exit is reported, as the reading thread still uses it before.
        if (code != null) run.Dispose();
        return (lines, code, run);
    }

    [Fact]
    public void GameOutputIsMergedInOrderWithTheExitCode()
    {
        var (lines, code, _) = Play("""
            import os, sys
            print("one", os.environ.get("HOME"), os.environ["X"], flush=True)
            print("two", file=sys.stderr, flush=True)
            sys.stdout.write("three")
            sys.exit(3)
            """);
        Assert.Equal(3, code);
        // The child has only the environment it is given, and the last line keeps no newline.
        Assert.Equal(["one None given\n", "two\n", "three"], lines);
    }

    [Fact]
    public void StopEndsTheGameAndItsChildren()
    {
        // The sleep holds the output pipe: the output ends, and the exit is reported, only when it is killed too.
        var (lines, code, run) = Play("""
            import subprocess, time
            subprocess.Popen(["sleep", "60"])
            print("up", flush=True)
            time.sleep(60)
            """, (r, l) => r.Stop());
        Assert.Equal(["up\n"], lines);
        Assert.NotNull(code);
        Assert.True(run.Stopping);
    }

    [Fact]
    public void LanguagesAreReadThroughTheReader()
    {
        var port = TempDir();
        var script = Path.Combine(port, "reader.py");
        File.WriteAllText(script, """
            import sys
            assert sys.argv[1:] == ["a folder", "--json"]
            print('{"rows": [{"system": [1, 2], "speech": true}, {"system": [2, 5]}]}')
            """);
        var log = new List<string>();
        var p = new Paths(port, new Dictionary<string, string> { ["UNCHARTED_PYTHON"] = "python3" });
        Assert.Equal([new("1", true), new("2", true), new("5", false)], Languages.Read(p, "a folder", log.Add, script)!);
        Assert.Empty(log);

        // A missing interpreter gives no list, and says so.
        p = new Paths(port, new Dictionary<string, string> { ["UNCHARTED_PYTHON"] = Path.Combine(port, "none") });
        Assert.Null(Languages.Read(p, "a folder", log.Add, script));
        Assert.Single(log);
    }

    [Fact]
    public void ARebindInTheGameIsTakenBackOnLoad()
    {
        var dir = TempDir();
        var env = new Dictionary<string, string> { ["BB_DATA_DIR"] = dir, ["APPDATA"] = dir };
        var p = new Paths(dir, env);
        var ini = Controls.WriteInputIni(p, LauncherSettings.Load(p).S);
        var action = ((JsonObject)Tables.Launcher["key_defaults"]!).First().Key;
        var button = ((JsonObject)Tables.Launcher["pad_defaults"]!).First().Key;
        // The game rewrites the file as the player rebinds a key and a button.
        var lines = File.ReadAllLines(ini).Select(l =>
            l.StartsWith(action + "=") ? action + "=F12" : l.StartsWith(button + "=") ? button + "=rebound" : l);
        File.WriteAllLines(ini, lines);

        var s = LauncherSettings.Load(new Paths(dir, env)).S;
        Assert.Equal("F12", Controls.KeyBindings(s)[action]);
        Assert.Equal("rebound", (string?)s["pad_bindings"]![button]);
        // Kept in the settings file too, and nothing more is taken from the file once it is.
        var saved = LauncherSettings.ReadJson(p.ConfigFile);
        Assert.Equal("F12", (string?)saved["key_bindings"]![action]);
        Assert.Empty(Controls.ImportGameControls(p, s));
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 70)]
    public void VibrationStrengthIsZeroWhileVibrationIsOff(bool on, int strength)
    {
        var s = new JsonObject { ["pad_vibration"] = on, ["pad_vibration_strength"] = "70" };
        Assert.Equal(strength, Controls.VibrationStrength(s));
    }

    const string Xrandr = """
        Screen 0: minimum 8 x 8, current 4480 x 1440, maximum 32767 x 32767
        HDMI-1 disconnected (normal left inverted right x axis y axis)
        DP-1 connected 1920x1080+0+0 (normal left inverted right x axis y axis) 527mm x 296mm
           1920x1080     60.00 +  74.97*
        DP-2 connected primary 2560x1440+1920+0 (normal left inverted right x axis y axis) 597mm x 336mm
           2560x1440     59.95*+
           1920x1080     60.00    59.94
           1920x1080i    60.00
        """;

    [Theory]
    [InlineData(Xrandr, 2560, 1440, 60, 3)]
    [InlineData("DP-1 connected 1920x1080+0+0\n   1920x1080     60.00 +  74.97*\n", 1920, 1080, 75, 1)]
    public void TheMainDisplaysModesAreReadFromXrandr(string text, int w, int h, int hz, int count)
    {
        var modes = SystemInfo.ParseXrandr(text);
        // The primary output's modes, else the first connected one's; the current one is marked *.
        Assert.Equal((w, h, hz, true), modes.Single(m => m.Current));
        Assert.Equal(count, modes.Count);
        Assert.Empty(SystemInfo.ParseXrandr(null));
    }
}
