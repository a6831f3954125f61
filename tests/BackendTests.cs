/*
 * Drives the launcher backend through the same JSON command messages the page sends, and checks
 * both the messages it answers with and the files it leaves behind. Each test builds its own
 * temporary tree under root: a port folder (optionally a copy of the stub port from the source
 * tree), a first-game folder with a save, and a settings file. Start then creates the Backend over
 * that tree. Cmd sends a command, host.Wait blocks for an answer of a given kind, and RunToExit
 * collects a game run's log up to its exit. Dispose removes the tree afterwards.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Uncharted.Launcher;
using Uncharted.Logic;

/// Backend's jobs, asked for as the page asks, with the port stand-in as the game.
[Collection("GameFiles")]   // its Paths set the static GameFiles.IndexDir too
public sealed class BackendTests : IDisposable
{
    /// <summary>
    /// A fresh folder name per test instance, since xUnit creates one instance per test. Nothing
    /// creates the folder until Start or the test itself does.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Collects everything the backend sends to the page. The tests read it back by message kind
    /// through Wait, optionally with a predicate that skips messages until one matches.
    /// </summary>
    readonly RecordingHost host = new();
    /// <summary>
    /// Set only by Start, so every test must call Start, directly or through OnDesktop, before Cmd.
    /// </summary>
    Backend b = null!;

    /// <summary>
    /// Runs once, before the first test of this class. The variable stays set for the rest of the
    /// test process because it changes the process environment, not the vars dictionary handed to
    /// Paths.
    /// </summary>
    static BackendTests() => Environment.SetEnvironmentVariable("UNCHARTED_OFFLINE", "1");

    /// <summary>
    /// Joins parts under root through a collection expression, so In() with no parts is root
    /// itself.
    /// </summary>
    string In(params string[] parts) => Path.Combine([root, .. parts]);

    /// A backend over a port folder (a copy of the stand-in when asked) and a u1 game folder
    /// with a save, unless told otherwise; extra goes to the game as the setting extra_env.
    void Start(bool port = false, bool game = true, string extra = "STUB_SECONDS=1")
    {
        // The port folder is created in every case. With port true, the stub tree is copied file
        // by file at the same relative paths, and each subfolder is created first because
        // File.Copy does not create folders.
        Directory.CreateDirectory(In("port"));
        if (port)
            foreach (string f in Directory.EnumerateFiles(Stubs(), "*", SearchOption.AllDirectories))
            {
                string to = In("port", Path.GetRelativePath(Stubs(), f));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(f, to);
            }
        if (game)
        {
            Directory.CreateDirectory(In("game", "u1data"));
            Directory.CreateDirectory(In("game", "sce_sys"));
            File.WriteAllText(In("game", "eboot.bin"), "");
            // param.sfo with TITLE_ID alone: key table at 36, data table at 48, one text entry.
            var sfo = new byte[60];
            // Each pair writes a 32-bit int at a byte offset in machine order. Key table at 36,
            // data at 48, count 1 at 16; the single entry starts at 20. Its length is 10 (the nine
            // characters of CUSA00001 plus a NUL) and its room is 12, so 48 + 12 fills the 60
            // bytes. The entry's key and data offsets stay 0, and the zeroed array supplies the
            // NULs after both texts.
            foreach (var (at, v) in new[] { (0, 0x46535000), (8, 36), (12, 48), (16, 1), (24, 10), (28, 12) })
                BitConverter.TryWriteBytes(sfo.AsSpan(at), v);
            "TITLE_ID"u8.CopyTo(sfo.AsSpan(36));
            "CUSA00001"u8.CopyTo(sfo.AsSpan(48));
            File.WriteAllBytes(In("game", "sce_sys", "param.sfo"), sfo);
            // The save sits in a folder named by the title id written into param.sfo above. The
            // continue test expects slot SAVEDATA010 to be the one named in its load request.
            Directory.CreateDirectory(In("port", "user", "savedata", "1", "CUSA00001", "SAVEDATA010"));
            // A zero-filled USR-DATA of 0x9BC bytes, the same size GameFilesTests builds when it
            // puts its task block at 0x9B4.
            File.WriteAllBytes(In("port", "user", "savedata", "1", "CUSA00001", "SAVEDATA010", "USR-DATA"), new byte[0x9BC]);
            Directory.CreateDirectory(In("appdata", "uncharted-launcher"));
            // Written only when game is true, so Start(game: false) leaves the backend with no
            // game_dir at all.
            File.WriteAllText(In("appdata", "uncharted-launcher", "settings.json"),
                new JsonObject { ["game_dir"] = In("game"), ["extra_env"] = extra }.ToJsonString());
        }
        // Paths takes its environment from this dictionary rather than from the process, so
        // APPDATA and the settings file under it point into root.
        var vars = new Dictionary<string, string> { ["APPDATA"] = In("appdata"), ["UNCHARTED_PYTHON"] = "python3" };
        b = new Backend(host, new Content(), new Paths(In("port"), vars), In("launcher"));
    }

    /// <summary>
    /// CallerFilePath fills here with this source file's path at compile time. Two GetDirectoryName
    /// steps then climb from tests/BackendTests.cs to the folder above tests, and stubs/port is
    /// taken from there, so the source tree must be present where the tests run.
    /// </summary>
    internal static string Stubs([CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(here))!, "stubs", "port");

    /// <summary>
    /// The $$ raw string keeps single braces literal and fills {{c}} and {{fields}}. Fields must
    /// begin with a comma: ,"game":"u1" gives {"t":"cmd","c":"play","game":"u1"}. Callers end
    /// fields with a space because a one-line raw string cannot end in a quote next to its closing
    /// quotes; JSON ignores the space.
    /// </summary>
    void Cmd(string c, string fields = "") => b.OnMessage($$"""{"t":"cmd","c":"{{c}}"{{fields}}}""", []);

    /// The page's log from here to the game's exit, and the state sent after it.
    (string log, JsonObject state) RunToExit()
    {
        var log = new StringBuilder();
        string text;
        // The do-while reads at least one log message and keeps appending until one contains the
        // exit line. The returned text therefore holds every log message from the call up to the
        // exit.
        do log.Append(text = (string)host.Wait("log")["text"]!);
        while (!text.Contains("the game exited"));
        // Recorded state messages whose running is still true are skipped until the one that
        // reports the game stopped.
        return (log.ToString(), host.Wait("state", s => !(bool)s["running"]!));
    }

    public void Dispose()
    {
        // An IOException during deletion is ignored, leaving the folder behind rather than failing
        // the test.
        try { Directory.Delete(root, true); }
        catch (IOException) { }
    }

    [Fact]
    public void PlayWithoutTheGameFolderSendsThePlayerToTheGamePage()
    {
        Start(game: false);
        // With game false no settings file exists, so the play request finds no game folder to
        // use.
        Cmd("play", ""","game":"u2" """);
        Assert.Contains("on the Game page", (string)host.Wait("toast")["text"]!);
        Assert.Equal("game", (string?)host.Wait("go")["page"]);
    }

    [Fact]
    public void PlayRunsTheGameWithItsLogStatusAndExit()
    {
        Start(port: true);
        Cmd("play", ""","game":"u1" """);
        // The first log message of a run is the port header.
        Assert.StartsWith("Port: Uncharted", (string)host.Wait("log")["text"]!);
        // A state with running true and a Starting status must come before the exit; the predicate
        // picks it out among the recorded states.
        host.Wait("state", s => (bool)s["running"]! && ((string)s["status"]!["text"]!).StartsWith("Starting"));
        var (log, state) = RunToExit();
        Assert.Contains("the game exited (code 0)", log);
        Assert.Equal("muted", (string?)state["status"]!["kind"]);
        // The game's output is also kept in the port's user/last_run.log, apart from the log
        // messages sent to the page.
        Assert.Contains("Entering original x86-64 code", File.ReadAllText(In("port", "user", "last_run.log")));
    }

    [Fact]
    public void StopEndsTheRunWithoutCallingItACrash()
    {
        // 600 seconds keeps the stub running long enough that only stop can end it within the
        // test.
        Start(port: true, extra: "STUB_SECONDS=600");
        Cmd("play");
        // Stop is sent only after a run message reports entered, so it reaches a game that is
        // already running.
        host.Wait("run", r => (bool)r["entered"]!);
        Cmd("stop");
        var (log, state) = RunToExit();
        // The exit line is still logged, but it must not report code 0, and the status kind is
        // muted.
        Assert.DoesNotContain("(code 0)", log);
        Assert.Equal("muted", (string?)state["status"]!["kind"]);
    }

    [Fact]
    public void PreparationMarksTheGamePrepared()
    {
        Start(port: true);
        // The state sent after the preparation run marks games[0], here u1, as prepared.
        Cmd("play", ""","prepare":true""");
        Assert.True((bool)RunToExit().state["games"]![0]!["prepared"]!);
    }

    [Fact]
    public void QuickSpeedCheckReportsTheFrameRates()
    {
        Start(port: true);
        // The test skips bench progress messages until one carries done, then requires at least
        // one window and a positive average.
        Cmd("bench", ""","quick":true""");
        var done = host.Wait("bench", r => r["done"] != null);
        Assert.True((int)done["windows"]! > 0 && (double)done["avg"]! > 0);
    }

    [Theory]
    [InlineData(true, null)]
    [InlineData(false, "prepare")]
    public void BuiltInBenchmarkReportGoesIntoTheHistory(bool prepared, string? offer)
    {
        Start(port: true);
        // Like the port, the stand-in refuses the benchmark (code 60) until the shaders are prepared.
        Directory.CreateDirectory(In("port", "user", "cache"));
        // The u1.prepared marker in the port's user cache is what makes the game count as
        // prepared, as GameFilesTests shows for Shaders.Prepared.
        if (prepared) File.WriteAllText(In("port", "user", "cache", "u1.prepared"), "");
        Cmd("bench");
        // Only the unprepared row checks the failure message, which must offer prepare.
        if (offer != null) Assert.Equal(offer, (string?)host.Wait("bench", r => r["failed"] != null)["offer"]);
        // The history message carries a latest report only when the run was allowed, that is, with
        // the marker present.
        Assert.Equal(prepared, host.Wait("benchHistory")["latest"] != null);
    }

    [Fact]
    public void ContinueWritesTheLoadRequestAndCancelsItAtTheEnd()
    {
        // The game looks for its saves elsewhere, so the request is still there when it ends, as
        // after a game that stopped before loading it.
        Start(port: true, extra: "STUB_SECONDS=3 BB_USER_DIR=" + In("elsewhere"));
        // The request file lives in the .backups folder beside the CUSA00001 save folder and is
        // named per game.
        string request = In("port", "user", "savedata", "1", "CUSA00001.backups", "pending-load-u1.txt");
        Cmd("continue", ""","game":"u1" """);
        host.Wait("state", s => (bool)s["running"]!);
        // It is already written once running is true: the game, the word continue and slot
        // SAVEDATA010, the only save Start made.
        Assert.Equal("u1 continue SAVEDATA010\n", File.ReadAllText(request));
        RunToExit();
        // The request goes once the exit is handled, just after the state that says so.
        Assert.True(SpinWait.SpinUntil(() => !File.Exists(request), 5000));
    }


    [Theory]
    [InlineData("off", "off")]
    [InlineData("sharp", "fsr")]
    public void OptGoesIntoBbportIniAndBackIntoTheState(string value, string stored)
    {
        Start(game: false);
        // Both the stored value and the page setting must show the stored form, so sharp is
        // expected back as fsr.
        Cmd("opt", $$""","key":"upscaler","value":"{{value}}" """);
        host.Wait("state", s => (string?)s["store"]!["upscaler"] == stored && (string?)s["settings"]!["upscaler"] == stored);
        // The ini line is asserted only when value and stored agree. For off, bbport.ini must hold
        // upscaler=off; for sharp, the line upscaler=sharp must not be there.
        Assert.Equal(value == stored, File.Exists(In("port", "bbport.ini"))
            && File.ReadAllText(In("port", "bbport.ini")).Contains("upscaler=" + value + "\n"));
    }

    /// The desktop is a folder of the test's own.
    void OnDesktop()
    {
        // Set in the process environment, not in Start's vars, so it stays set for later tests in
        // the same process.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", In("desktop"));
        Directory.CreateDirectory(In("desktop"));
        Start();
    }

    [Fact]
    public void ReportIsAZipOnTheDesktop()
    {
        OnDesktop();
        Cmd("report");
        string text = (string)host.Wait("toast")["text"]!;
        // Single fails unless exactly one report zip is on the desktop.
        string zip = Directory.GetFiles(In("desktop"), "uncharted-report-*.zip").Single();
        Assert.Contains(Path.GetFileName(zip), text);
        using var z = ZipFile.OpenRead(zip);
        // The report must hold an entry named system.txt.
        Assert.Contains(z.Entries, e => e.Name == "system.txt");
    }

    [Fact]
    public void ShortcutIsADesktopEntryThatStartsTheLauncher()
    {
        OnDesktop();
        // An empty Uncharted.exe in the port folder is the file the entry's Exec line is expected
        // to name.
        File.WriteAllText(In("port", "Uncharted.exe"), "");
        Cmd("shortcut");
        // A gold toast is the success kind that these tests wait for.
        Assert.Equal("gold", (string?)host.Wait("toast")["kind"]);
        string entry = In("desktop", "Uncharted.desktop");
        string[] lines = File.ReadAllLines(entry);
        // lines[..2] is a range over the array, that is, the entry's first two lines.
        Assert.Equal(["[Desktop Entry]", "Type=Application"], lines[..2]);
        Assert.Contains($"Exec=\"{In("port", "Uncharted.exe")}\"", lines);
        Assert.Contains($"Path={In("port")}", lines);
        // The entry file itself must carry the owner's execute bit.
        Assert.True(File.GetUnixFileMode(entry).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public void BindingsSetOnThePageGoIntoInputIniAtOnceAndOutlastPlay()
    {
        Start(port: true);
        string ini = In("port", "input.ini");
        Cmd("reset", ""","id":"yes" """);   // input.ini as the defaults have it
        // Each command's answer is awaited before the next one is sent, so the writes happen in
        // order and input.ini is read only after both settings are in.
        host.Wait("toast");
        Cmd("set", ""","key":"key_bindings","value":{"jump":"K"}""");
        host.Wait("state");
        Cmd("set", ""","key":"pad_bindings","value":{"cross":"melee"}""");
        host.Wait("state");
        // Both bindings reach input.ini as soon as they are set, before any play.
        Assert.Contains("jump=K\n", File.ReadAllText(ini));
        Assert.Contains("cross=melee\n", File.ReadAllText(ini));
        // Play with no game field. The final state must still carry both bindings, so the run did
        // not replace them.
        Cmd("play");
        var settings = RunToExit().state["settings"]!;
        Assert.Equal(("K", "melee"), ((string?)settings["key_bindings"]!["jump"], (string?)settings["pad_bindings"]!["cross"]));
        // A rebinding the game writes while the launcher is closed is taken in at the next start.
        b.Shutdown();
        File.WriteAllText(ini, File.ReadAllText(ini).Replace("jump=K", "jump=J"));
        // A fresh Load over the same port and appdata reads input.ini over the saved settings: the
        // J from the file wins, while melee stays.
        settings = LauncherSettings.Load(new Paths(In("port"), new Dictionary<string, string> { ["APPDATA"] = In("appdata") })).S;
        Assert.Equal(("J", "melee"), ((string?)settings["key_bindings"]!["jump"], (string?)settings["pad_bindings"]!["cross"]));
    }

    [Fact]
    public void RepairUndoesAVersionChangeThatStoppedHalfway()
    {
        Start(game: false);
        // b.txt came in from the new version; a.txt still waits in the backup folder.
        Directory.CreateDirectory(In("port", "versions", "1.0"));
        File.WriteAllText(In("port", "versions", "1.0", "a.txt"), "");
        File.WriteAllText(In("port", "b.txt"), "");
        // The journal records a switch in progress: the target, source and backup folders, the
        // names that had left target for backup, and the names that had arrived from source.
        File.WriteAllText(In("port", "versions", Versions.JournalName), new JsonObject
        {
            ["target"] = In("port"), ["source"] = In("new"), ["backup"] = In("port", "versions", "1.0"),
            ["leaving"] = new JsonArray("a.txt"), ["incoming"] = new JsonArray("b.txt"),
        }.ToJsonString());
        // Repair moves each name back. b.txt returns to source, which the repair has to create
        // because it does not exist; a.txt returns from backup to target; and the journal is
        // deleted.
        Cmd("versions.repair");
        Assert.Contains("was undone", (string)host.Wait("versions")["note"]!);
        Assert.True(File.Exists(In("port", "a.txt")) && File.Exists(In("new", "b.txt")));
        Assert.False(File.Exists(In("port", "versions", Versions.JournalName)));
    }

    [Fact]
    public void VersionChangeKeepsTheInstalledReleaseUnderItsOwnName()
    {
        Start(port: true, game: false);   // release.txt: v1.0.0
        File.WriteAllText(In("port", "Uncharted.exe"), "");
        // A second whole release named 1.1.0 in the versions folder, built the way
        // CommandLineTests.Release builds one.
        CommandLineTests.Release(In("port", "versions", "1.1.0"), "1.1.0");
        // Asking for the installed version's own name is refused with a note. Asking for 1.1.0
        // leads to a confirmation ask that tells where 1.0.0 will be kept.
        Cmd("versions.change", ""","name":"1.0.0" """);
        Assert.StartsWith("Choose another version", (string)host.Wait("versions")["note"]!);
        Cmd("versions.change", ""","name":"1.1.0" """);
        Assert.Contains("Version 1.0.0 is kept in the versions folder", (string)host.Wait("ask")["text"]!);
    }

    [Theory]
    [InlineData("N: Name=\"AT Keyboard\"\nH: Handlers=sysrq kbd event0\n", "", false)]
    [InlineData("N: Name=\"AT Keyboard\"\nH: Handlers=kbd event0\n\nN: Name=\"Wireless Pad\"\nH: Handlers=event5 js0\n", "Wireless Pad", true)]
    public void ControllerIsTheFirstDeviceWithAJoystickNode(string devices, string name, bool connected)
    {
        // Start has not run yet, so root does not exist; it is created here for the devices file.
        Directory.CreateDirectory(root);
        File.WriteAllText(In("devices"), devices);
        // DevicesFile is static, so this path stays set after the test.
        Controllers.DevicesFile = In("devices");
        Start(game: false);
        Cmd("controller", ""","test":true""");
        // The wait takes the controller message whose status says testing is not offered on this
        // platform, which is why canTest is false.
        var c = host.Wait("controller", c => ((string)c["status"]!).Contains("only on Windows"));
        // In the first row the only device lists the sysrq, kbd and event handlers, so the name is
        // empty and connected is false. In the second row the pad's js0 handler makes it the
        // controller even though the keyboard comes first.
        Assert.Equal((name, connected, false), ((string)c["name"]!, (bool)c["connected"]!, (bool)c["canTest"]!));
    }
}
