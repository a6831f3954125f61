/*
 * Holds the launcher's core. At start it repairs an interrupted version switch, reads the
 * settings, and registers every page command in one table; OnMessage then runs each command on a
 * task. The page and the window are reached only through IHost: Send posts JSON, Toast, Ask and Go
 * are fixed message shapes, and content.PageFilter and content.Local serve the page's html and its
 * local files. The launcher's settings and the game's state fields are read and written under
 * gate, and probeGate keeps controller probes apart. SendState rebuilds the whole state message
 * from a copy of the settings and a fresh read of the game's ini whenever something changes.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Uncharted.Launcher.Host;
using Uncharted.Logic;

namespace Uncharted.Launcher;

/// The launcher's behaviour: settings, the game, and updates. The page asks with `call`
/// and the backend answers with `fire`. Work that can take a while runs on a task, so
/// the window never waits.
///
/// Talking to the page or the window is the host's business (IHost), and so is picking
/// files: everything that can be tried without either one lives in Uncharted.Logic.
/// Page commands: -> Backend.Play.cs, Backend.Versions.cs, Backend.Extras.cs,
/// Backend.Pages.Saves.cs
public sealed partial class Backend
{
    /// <summary>
    /// Windows only: UiLanguage calls it only on Windows and inside a try.
    /// </summary>
    [LibraryImport("kernel32")]
    private static partial ushort GetUserDefaultUILanguage();
    /// <summary>
    /// Serializes Controllers.Probe, which can be started both by the page and by DevicesChanged.
    /// </summary>
    readonly object probeGate = new();
    readonly object gate = new();
    readonly Dictionary<string, Action<JsonNode>> cmds = new();
    readonly IHost host;
    readonly Content content;
    readonly Paths paths;   // the launcher's folders: never CurrentDirectory
    LauncherSettings ls;    // read and written under gate
    /// <summary>
    /// Stays 0 until DetectVram finishes; Chain and VramNote treat 0 as unknown memory.
    /// </summary>
    int vramMib;
    readonly string version;
    /// The installation this launcher belongs to.
    readonly string installation;
    string? repaired;       // what RepairInterrupted changed, said once on the page
    volatile bool closed;   // RequestClose was called: no more calls into the window
    /// <summary>
    /// The game's ini as last read successfully, used by BuildState when a later read fails.
    /// </summary>
    Dictionary<string, string>? lastStore;   // the game's settings as last read
    /// <summary>
    /// The pending wait of DevicesChanged; each new device event cancels the wait before it.
    /// </summary>
    CancellationTokenSource? deviceDebounce;
    /// <summary>
    /// The last controller message, replayed to a reloaded page by ResendController.
    /// </summary>
    JsonObject? lastController;

    public Backend(IHost host, Content content, Paths paths, string launcherData)
    {
        this.host = host;
        this.content = content;
        this.paths = paths;
        // Covers, the Steam icon and the decoded menu music are kept here, under the launcher's
        // data folder.
        artCache = Path.Combine(launcherData, "art");
        version = Headless.PortVersion(paths);
        installation = Instances.Installation(paths.PortDir);
        try
        {
            // An interrupted switch is repaired only when no switcher or installer holds the
            // switch role; the text is shown once the page is ready.
            if (!Instances.Held("switch", installation))
            {
                repaired = Versions.RepairInterrupted(paths.PortDir);
                if (repaired == null && installation != paths.PortDir)
                    repaired = Versions.RepairInterrupted(installation);   // an update's app
            }
        }
        catch (Exception e) { Log.Write("switch repair: " + e.Message); }
        // Read after the repair, so the settings come from the repaired installation.
        ls = LauncherSettings.Load(paths);
        Log.Write("settings read");
        // StartGameArt reads ls, so it runs after the settings are loaded.
        StartGameArt();
        content.PageFilter = PageFilter;
        content.Local = LocalFile;
        // Registration order matters only for duplicate names, since On keeps the last handler for
        // each name.
        RegisterCore();
        RegisterPlay();
        RegisterVersions();
        RegisterExtras();
        RegisterPages();
        if (ls.On("check_updates"))
            Task.Run(() => CheckUpdate(false));
        Task.Run(() => Shaders.DeleteClearedCaches(paths));
        Task.Run(() =>
        {
            vramMib = SystemInfo.DetectVram(paths);
            Log.Write($"graphics card memory: {vramMib} MiB");
            SendState();   // the page warns about large render sizes on cards with little memory
        });
        Task.Run(() => DetectController(false));
        // An update folder left behind by a version change or an update that did not
        // finish is removed, unless a switch is running or the launcher runs from it.
        Task.Run(() =>
        {
            string update = paths.UpdateDir;
            if (!paths.Frozen || !Directory.Exists(update) ||
                paths.PortDir.StartsWith(update, StringComparison.OrdinalIgnoreCase))
                return;
            // The switch lease means no switch or update uses the folder while it is removed, and
            // the lease is given back when the task ends.
            using var lease = Instances.Claim("switch", installation);
            if (lease == null) { Log.Write("update folder kept: a switch or update is running"); return; }
            Versions.RemoveTree(update);
        });
    }

    /// <summary>
    /// A second registration of the same name replaces the first.
    /// </summary>
    void On(string name, Action<JsonNode> handler) => cmds[name] = handler;

    void RegisterCore()
    {
        On("set", m =>
        {
            string key = (string?)m["key"] ?? "";
            lock (gate)
            {
                if (key == "portable")
                {
                    SetPortable((bool?)m["value"] ?? false);
                    return;
                }
                // Keys that belong to the game's ini go through SetOption; every other key must
                // pass PageSettings.Accept before it is stored in the launcher's settings.
                if (Store.ByLauncher.TryGetValue(key, out var opt))
                    SetOption(opt, Store.Plain(m["value"]));
                else if (!PageSettings.Accept(key, m["value"], out string why))
                    Log.Write($"page: set {key} refused ({why})");
                else
                {
                    // A change of extra_env is logged, cleaned, but only when the new value
                    // differs from the stored one.
                    if (key == "extra_env" && GameFiles.Str(ls.S, key) != ((string?)m["value"] ?? ""))
                        Log.Write("Environment (extra variables for the game) set to: " +
                            Privacy.Clean((string?)m["value"] ?? ""));
                    // The value is deep-cloned, because a JsonNode can have only one parent and
                    // the message still owns this one.
                    ls.S[key] = m["value"]?.DeepClone();
                    ls.SaveQuiet();
                    // A binding goes into input.ini at once, as reset does, so that a difference
                    // found there before the next run is the game's.
                    if (key is "key_bindings" or "pad_bindings")
                        try { Controls.WriteInputIni(paths, ls.S); }
                        catch { }
                }
            }
            SendState();
            // The version list depends on show_test_builds, so it is resent when that setting
            // changes.
            if (key == "show_test_builds") SendVersions(null);
        });
        On("opt", m =>
        {
            lock (gate)
            {
                // Unlike set, opt finds the option through Store.ByKey and ignores a key it does
                // not know.
                if (!Store.ByKey.TryGetValue((string?)m["key"] ?? "", out var opt)) return;
                SetOption(opt, Store.Plain(m["value"]));
            }
            SendState();
        });
        On("pickFolder", m =>
        {
            string key = (string?)m["key"] ?? "";
            // Only keys starting with game_dir, and user_dir, can be set through the picker.
            if (!key.StartsWith("game_dir") && key != "user_dir") return;
            // The picker is shown through host.Invoke, and saving the choice moves back to a task.
            host.Invoke(() =>
            {
                string? path = host.PickFolder(key == "user_dir"
                    ? "Where saves and the shader cache are kept" : "The folder with eboot.bin");
                if (path == null) return;
                Task.Run(() =>
                {
                    lock (gate) { ls.S[key] = path; ls.SaveQuiet(); }
                    SendState();
                });
            });
        });
        On("open", m =>
        {
            string what = (string?)m["what"] ?? "";
            string path;
            lock (gate)
            {
                if (what == "log")
                {
                    var (folder, file) = GameEnv.LogLocation(paths, ls.S);
                    try { OpenFolder(folder, file); }
                    catch (Exception e) { Toast(e.Message, "error"); }
                    return;
                }
                if (what is not ("user_dir" or "game_dir" or "game_dir_u1" or "game_dir_u2" or "game_dir_u3")) return;
                path = GameFiles.Str(ls.S, what).Trim();
                // An empty user_dir opens the port's default user folder; any other empty setting
                // opens the data folder.
                if (what == "user_dir" && path.Length == 0) path = paths.UserDir;
                if (path.Length == 0) path = paths.DataDir;
            }
            try
            {
                // A setting that names a file opens its folder with that file selected.
                if (File.Exists(path)) OpenFolder(Path.GetDirectoryName(Path.GetFullPath(path))!, path);
                else OpenFolder(path);
            }
            catch (Exception e) { Toast(e.Message, "error"); }
        });
        On("url", m => OpenUrl((string?)m["url"] ?? ""));
        On("music", _ => RequestMusic());
        On("reset", m =>
        {
            if ((string?)m["id"] == "no") return;
            // Refused while the game runs, because the game would write its own settings back.
            if (GameBusy) { Toast("Close the game first: the game would put its settings back.", "info"); return; }
            lock (gate)
            {
                ls.Reset();
                ls.SaveQuiet();
                try { Controls.WriteInputIni(paths, ls.S); }
                catch { }
            }
            SendState();
            Toast("All settings are back to their defaults.", "gold");
        });
        On("clearCache", _ =>
        {
            // ClaimIdle keeps the game from starting during the clear, and finally gives the claim
            // back on every path, including the return after a failure.
            if (!ClaimIdle()) { Toast("Close the game first.", "info"); return; }
            try { Shaders.ClearCache(paths); }
            catch (Exception e) { Toast(e.Message, "error"); return; }
            finally { ReleaseIdle(); }
            Toast("Shader cache cleared. The next start stutters for a while as it is rebuilt.", "info");
            SendState();
        });
        On("shortcut", _ => MakeShortcut());
        On("notes", m => SendNotes(Notes.Read(paths, 5), false, (bool?)m["card"] ?? false));
        On("refresh", _ =>
        {
            lock (gate) ls.ReadStore();
            SendState();
        });
        On("controller", m => DetectController((bool?)m["test"] ?? false));
    }

    void SetOption(Option opt, object value)
    {
        try { SetOptionIn(opt, value); }
        catch (StoreUnreadableException e)
        {
            Toast("The option was not changed: " + e.Message + ". Try again in a moment.", "error");
        }
    }

    /// Called under gate. The option goes into bbport.ini with the options its value brings
    /// along, and the file is read back so the settings show what it now holds.
    void SetOptionIn(Option opt, object value)
    {
        // Normal returns null for a value the option does not accept, and then nothing is written.
        string? normal = opt.Normal(value);
        if (normal == null)
        {
            Log.Write($"option {opt.Key}: value refused");
            return;
        }
        var updates = new Dictionary<string, string> { [opt.Key] = normal };
        // A value may bring other options with it; all of them go into the one WriteIni call, and
        // the file is read back so ls shows what it now holds.
        if (opt.Sets.TryGetValue(normal, out var along))
            foreach (var (key, v) in along) updates[key] = v;
        Store.WriteIni(paths.IniPath, updates);
        ls.ReadStore();
    }

    void SetPortable(bool on)
    {
        try { ls.SetPortable(on); }
        catch (Exception e) { Toast("Could not move the launcher settings: " + e.Message, "error"); }
        SendState();
    }

    // -- window entry points --

    public void OnMessage(string json, string[] files)
    {
        JsonNode? m;
        try { m = JsonNode.Parse(json); }
        catch
        {
            Log.Write("bad message " + json);
            return;
        }
        if (m == null) return;
        // Only cmd messages reach the command table; ready, window and log messages are handled
        // here, on the caller's thread.
        switch ((string?)m["t"])
        {
            case "ready": Log.Write("page: ready"); OnReady(); return;
            case "win":
                switch ((string?)m["a"])
                {
                    case "min": host.Minimize(); return;
                    case "close": RequestClose(); return;
                }
                return;
            case "log": Log.Write("page: " + (string?)m["s"]); return;
            case "cmd": break;
            default: return;
        }
        // A missing c gives an empty name, which is logged as unhandled unless a command has that
        // name.
        string? cmd = (string?)m["c"] ?? "";
        // Each command runs on its own task; an exception is logged in full and shown as a toast,
        // so one failing command does not stop the others.
        if (cmds.TryGetValue(cmd, out var run))
            Task.Run(() =>
            {
                try { run(m); }
                catch (Exception e) { Log.Write($"cmd {cmd}: {e}"); Toast("Something went wrong: " + e.Message, "error"); }
            });
        else Log.Write("unhandled cmd " + cmd);
    }

    // -- what goes back to the page --

    void Send(JsonObject o) => host.Post(o.ToJsonString());

    public void Toast(string text, string kind = "info") =>
        Send(new JsonObject { ["t"] = "toast", ["text"] = text, ["kind"] = kind });

    /// <summary>
    /// reply names the command the page sends back with the chosen button's id, and ctx comes back
    /// with it, as versions.back reads it.
    /// </summary>
    public void Ask(string title, string text, string reply,
        IEnumerable<(string id, string label, bool main)> buttons, string? ctx = null)
    {
        var arr = new JsonArray();
        foreach (var (id, label, main) in buttons)
            arr.Add(new JsonObject { ["id"] = id, ["label"] = label, ["main"] = main });
        Send(new JsonObject { ["t"] = "ask", ["title"] = title, ["text"] = text,
                              ["reply"] = reply, ["buttons"] = arr, ["ctx"] = ctx });
    }

    void Go(string page) => Send(new JsonObject { ["t"] = "go", ["page"] = page });

    public void SendState()
    {
        try
        {
            // StartGameArt runs first, so a changed game folder starts making new covers before
            // the state is built.
            StartGameArt();
            Send(BuildState());
            string? dir;
            lock (gate)
            {
                string start = GameFiles.Str(ls.S, "start") is { } x && Tables.GameKeys.Contains(x) ? x : "u1";
                dir = Saves.SavedataDir(paths, ls.S, start);
            }
            // The watcher follows the start game's save folder only while no game runs.
            if (run == null) WatchSaves(dir);
        }
        catch (Exception e) { Log.Write("state: " + e); }
    }

    JsonObject BuildState()
    {
        JsonObject s;
        Dictionary<string, string> store;
        lock (gate)
        {
            s = (JsonObject)ls.S.DeepClone();
            // The game's ini is read fresh each time. If it cannot be read, the defaults are
            // merged with what the launcher saw in the file, with the later value winning for each
            // key.
            try { store = lastStore = Store.Load(paths.IniPath); }
            catch (StoreUnreadableException)
            {
                // The last copy read, or the defaults with what the launcher saw in the file.
                store = lastStore ?? Store.Defaults().Concat(ls.StoreSeen)
                    .GroupBy(kv => kv.Key)
                    .ToDictionary(g => g.Key, g => g.Last().Value);
            }
        }
        string start = GameFiles.Str(s, "start");
        if (!Tables.GameKeys.Contains(start)) start = "u1";
        // unset means no game folder is set at all, and then every game is sent as available.
        bool unset = !Tables.GameKeys.Any(k => GameFiles.GameFolder(s, k).Length > 0);
        var games = new JsonArray();
        foreach (var (key, title, subtitle, _) in Tables.Games)
        {
            GameInfo? info = GameFiles.Info(GameFiles.GameFolder(s, key));
            bool? prepared = Shaders.Prepared(paths, s, key);
            string art = GameFiles.Str(s, "art_" + key);
            // The button picture is the player's own picture if its file exists, else the covers
            // from the game files, else null while they are being made, else the launcher's
            // bundled image. Each URL carries a number that changes when the picture does.
            games.Add(new JsonObject
            {
                ["key"] = key,
                ["title"] = title,
                ["subtitle"] = subtitle,
                ["available"] = unset || GameFiles.Available(s, key),
                ["id"] = info?.Id,
                ["version"] = info?.Version,
                ["code"] = info != null ? GameFiles.GameCode(s, key) : null,
                ["prepared"] = prepared,
                ["unsupported"] = GameFiles.UnsupportedVersion(s, key),
                ["scan"] = GameFiles.NeedsIndexScan(s, key),
                ["knownNoIndex"] = GameFiles.KnownCodeWithoutIndex(s, key),
                ["art"] = art.Length > 0 && File.Exists(art)
                    ? $"/local/art_{key}?{File.GetLastWriteTimeUtc(art).Ticks}"
                    : gameArt != null ? $"/local/gameart/{key}?{gameArtStamp}"
                    : gameArtPending ? null
                    : "img/" + key + ".jpg",
            });
        }
        var display = SystemInfo.DisplayMode();
        var state = new JsonObject
        {
            ["t"] = "state",
            ["version"] = version,
            ["portable"] = paths.Portable,
            ["frozen"] = paths.Frozen,
            ["settings"] = s,
            ["store"] = new JsonObject(store.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
            ["games"] = games,
            ["start"] = start,
            ["cont"] = run == null ? ContinueInfo(s, start) : null,
            ["artFresh"] = gameArtFresh,
            ["uiLang"] = UiLanguage(store.GetValueOrDefault("ui_language") ?? ""),
            ["ready"] = ReadyText(s, start),
            ["prepStatus"] = PrepStatus(s, start),
            ["vram"] = vramMib,
            ["display"] = display is { } shown
                ? new JsonObject { ["w"] = shown.Width, ["h"] = shown.Height, ["hz"] = shown.Hz }
                : null,
            ["chain"] = Chain(store, display),
            ["vramNote"] = VramNote(store, display),
            ["fsres"] = new JsonArray(RenderSizes.FullscreenResolutions(SystemInfo.DisplayModes(),
                    display is { } full ? (full.Width, full.Height) : null)
                .Select(x => (JsonNode?)x).ToArray()),
            ["aa"] = new JsonArray(Upscalers.AvailableModes(paths).Select(x => (JsonNode?)x).ToArray()),
            ["fsr4"] = Upscalers.Fsr4Status(paths),
            ["keys"] = new JsonObject(Controls.KeyBindings(s).Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
            ["running"] = run != null || starting,
            ["preparing"] = watch?.Preparing ?? false,
            ["entered"] = watch?.Entered ?? false,
            ["fixedEnv"] = new JsonArray(Store.Options
                .Where(op => op.Env.Any(n => Environment.GetEnvironmentVariable(n) != null))
                .Select(op => (JsonNode?)op.Key).ToArray()),
        };
        // While no game runs, a status is always sent, falling back to "Ready" or to the no-folder
        // note; during a run, only a status that was actually set is sent.
        if (run == null)
            state["status"] = new JsonObject
            {
                ["text"] = statusText ?? (GameFiles.Info(GameFiles.GameFolder(s, start)) != null
                    ? "Ready: " + Tables.GameTitle(start) : "No game folder yet."),
                ["kind"] = statusKind ?? "muted",
            };
        else if (statusText != null)
            state["status"] = new JsonObject { ["text"] = statusText, ["kind"] = statusKind ?? "gold" };
        return state;
    }

    string ReadyText(JsonObject s, string start)
    {
        GameInfo? info = GameFiles.Info(GameFiles.GameFolder(s, start));
        if (info == null) return "Choose the game folder (the one with eboot.bin) on the Game page.";
        bool unset = !Tables.GameKeys.Any(k => GameFiles.GameFolder(s, k).Length > 0);
        // Games missing from the folders are listed only once at least one folder is set.
        var missing = Tables.Games.Where(g => !unset && !GameFiles.Available(s, g.Key))
            .Select(g => g.Title).ToList();
        string text = $"{info.Title} · {info.Id} · version {info.Version}";
        if (missing.Count > 0) text += "\nNot in this folder: " + string.Join(", ", missing);
        if (GameFiles.UnsupportedVersion(s, start).Length > 0)
        {
            text += "\nShader preparation is off for this copy of the game (version " + info.Version +
                "): the port does not know where its shaders are yet.";
            if (GameFiles.KnownCodeWithoutIndex(s, start))
                text += " Advanced > Shader preparation can turn it on for this version.";
        }
        else if (GameFiles.NeedsIndexScan(s, start) && Shaders.Prepared(paths, s, start) != true)
            text += "\nNo shader index ships for this copy (" + info.Id + "): the first shader preparation " +
                "reads all the game files once. This can take a very long time: leave it running, a " +
                "progress bar shows how far it is.";
        return text;
    }

    JsonObject PrepStatus(JsonObject s, string key)
    {
        RunWatch? w = watch;
        // During a preparation run, the watch's percent goes with the text; outside one, a
        // leftover preparation text is shown without it.
        if (w != null && w.Preparing && prepText != null)
            return new JsonObject { ["text"] = prepText, ["kind"] = "gold", ["percent"] = w.PrepPercent };
        if (prepText != null)
            return new JsonObject { ["text"] = prepText, ["kind"] = "gold" };
        string title = Tables.GameTitle(key);
        string unsupported = GameFiles.UnsupportedVersion(s, key);
        bool? prepared = Shaders.Prepared(paths, s, key);
        var (text, kind) =
            unsupported.Length > 0 ? (title + ": off for this game version (" + unsupported + ").", "muted")
            : prepared == null ? (title + ": no shader list for this game yet.", "muted")
            : prepared == true ? (title + ": shaders prepared.", "gold")
            : (title + ": not prepared yet (a few minutes, once).", "text");
        return new JsonObject { ["text"] = text, ["kind"] = kind };
    }

    /// The sizes from the game's render to the screen, as the page shows them.
    JsonObject Chain(Dictionary<string, string> store, (int Width, int Height, int Hz)? display)
    {
        var output = RenderSizes.OutputSize(store, display);
        // The low-memory test is passed as a function, true only for a known card memory under
        // 7168 MiB.
        var sizes = RenderSizes.Compute(store.GetValueOrDefault("render_resolution"), output,
            () => vramMib > 0 && vramMib < 7168,
            RenderSizes.RenderHeightAlign(Environment.GetEnvironmentVariable("BB_RENDER_HEIGHT_ALIGN")));
        // "1920x1080" becomes "1920 × 1080".
        static string Times(string t) => t.Replace("x", " × ");
        string outputText = $"{output.Width}x{output.Height}";
        // Without computed sizes, the game's own 1920 × 1080 is shown going to the output size.
        string baseText = sizes is { } z
            ? Times(z.Internal) + (z.Record != z.Internal ? " → " + Times(z.Record) : "")
            : "1920 × 1080 (the game's own) → " + Times(outputText);
        bool fullscreen = store.GetValueOrDefault("fullscreen") == "1";
        // A screen step is added only in fullscreen when the output differs from the display mode,
        // such as a 1920x1080 output on a 2560 × 1440 screen.
        string? scaled = fullscreen && display is { } d && (output.Width != d.Width || output.Height != d.Height)
            ? $"screen {d.Width} × {d.Height} (scaled)" : null;
        return new JsonObject
        {
            ["text"] = baseText + (scaled != null ? " → " + scaled : ""),
            ["base"] = baseText,
            ["scaledScreen"] = scaled,
            ["render"] = sizes?.Internal ?? "1920x1080",
            ["output"] = sizes?.Record ?? outputText,
            ["screen"] = fullscreen && display is { } screen ? $"{screen.Width}x{screen.Height}" : outputText,
            ["fullscreenScreen"] = display is { } full ? $"{full.Width} × {full.Height}" : null,
        };
    }

    string VramNote(Dictionary<string, string> store, (int Width, int Height, int Hz)? display)
    {
        // Only a card with known memory below 7168 MiB gets a note.
        if (vramMib <= 0 || vramMib >= 7168) return "";
        // The sizes are computed as for a low-memory card, with 4 as the height alignment.
        var sizes = RenderSizes.Compute(store.GetValueOrDefault("render_resolution"),
            RenderSizes.OutputSize(store, display), () => true, 4);
        int width = 1920, height = 1080;
        if (sizes is { } r)
        {
            // Internal is "WxH", for example "2560x1440".
            string[] wh = r.Internal.Split('x');
            width = int.Parse(wh[0]);
            height = int.Parse(wh[1]);
        }
        // Up to 1920 × 1080, which is 2073600 pixels, there is no note; 2560x1440 is 3686400
        // pixels and gets one.
        if (width * height <= 1920 * 1080) return "";
        // The memory is rounded to whole GB, so 6144 MiB shows as 6.
        return $"Your graphics card has {Math.Round(vramMib / 1024d)} GB of video memory: above 1920 × 1080 " +
            "the game may not fit in it and can run at half speed or stutter. 1920 × 1080, Automatic or " +
            "Performance is recommended; FSR needs about 350 MB less video memory than DLSS.";
    }

    void SendNotes(List<(string version, string text)> notes, bool afterUpdate, bool card = false)
    {
        var arr = new JsonArray();
        foreach (var (v, text) in notes)
            arr.Add(new JsonObject { ["version"] = v, ["text"] = text });
        Send(new JsonObject { ["t"] = "notes", ["notes"] = arr, ["afterUpdate"] = afterUpdate, ["card"] = card });
    }

    string ShortcutTarget()
    {
        // Prefers Uncharted.exe in the installation folder, then this process's own path, then the
        // launcher's name in the port folder.
        string exe = Path.Combine(installation, "Uncharted.exe");
        if (File.Exists(exe)) return exe;
        return Environment.ProcessPath ?? Path.Combine(paths.PortDir, "UnchartedLauncher.exe");
    }

    void MakeShortcut()
    {
        string target = ShortcutTarget();
        try
        {
            ShellLink.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.Create),
                "Uncharted.lnk"), target, "", installation, target, 0);
            Toast("Shortcut created on the desktop.", "gold");
        }
        catch (Exception e) { Toast(e.Message, "error"); }
    }

    void DetectController(bool test)
    {
        // While the game runs, the page gets a note instead of a probe.
        if (GameBusy)
        {
            SendController("", "Unavailable while the game is running.", false);
            return;
        }
        int strength;
        lock (gate) strength = Controls.VibrationStrength(ls.S);
        ControllerInfo info;
        // probeGate keeps two probes from running at once, such as a test from the page and one
        // started by DevicesChanged.
        lock (probeGate) info = Controllers.Probe(paths, test, strength);
        Log.Write($"controller: {(info.Connected ? info.Name : "none")} ({info.Status})");
        SendController(info.Name, info.Status, info.CanTest, info.Connected);
    }

    /// A device came or went: the controller is probed again once things settle.
    public void DevicesChanged()
    {
        var c = new CancellationTokenSource();
        // Each device event cancels the last wait, so a burst of events ends in one probe 500 ms
        // after the last one, skipped while a game runs.
        Interlocked.Exchange(ref deviceDebounce, c)?.Cancel();
        Task.Delay(500, c.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled && run == null) DetectController(false);
        }, TaskScheduler.Default);
    }

    void SendController(string name, string status, bool canTest, bool connected = false)
    {
        var o = new JsonObject { ["t"] = "controller", ["name"] = name, ["status"] = status,
                                 ["canTest"] = canTest, ["connected"] = connected };
        // The last message is kept so a reloaded page gets it again without a new probe.
        lastController = o;
        Send(o);
    }

    void ResendController()
    {
        if (lastController?.DeepClone() is JsonObject last) Send(last);
    }

    /// The page's language: the chosen one, else the system's when the launcher has it.
    static string UiLanguage(string chosen)
    {
        if (chosen.Length > 0) return chosen;
        if (!OperatingSystem.IsWindows())
        {
            // LANGUAGE may hold several names separated by colons; only the first counts, and it
            // comes before LC_ALL, LC_MESSAGES and LANG.
            string language = (Environment.GetEnvironmentVariable("LANGUAGE") ?? "").Split(':')[0];
            // Empty values and the C and POSIX locales are skipped.
            string locale = new[] { language }
                .Concat(new[] { "LC_ALL", "LC_MESSAGES", "LANG" }.Select(n => Environment.GetEnvironmentVariable(n)))
                .FirstOrDefault(v => !string.IsNullOrEmpty(v) && v != "C" && v != "POSIX") ?? "";
            // The first two letters decide, so de_DE.UTF-8 gives de; anything not in the list
            // gives en.
            string two = locale.Length >= 2 ? locale[..2].ToLowerInvariant() : "";
            return two is "es" or "pt" or "fr" or "ru" or "de" or "it" or "ja" ? two : "en";
        }
        try
        {
            // The low ten bits of a LANGID are its primary language; each listed value maps to its
            // two-letter code and every other value to English.
            return (GetUserDefaultUILanguage() & 0x3ff) switch
            {
                10 => "es",
                22 => "pt",
                12 => "fr",
                25 => "ru",
                7 => "de",
                16 => "it",
                17 => "ja",
                _ => "en",
            };
        }
        catch { return "en"; }
    }

    void OnReady()
    {
        // The repair text from the constructor is shown once and then dropped.
        if (repaired != null)
        {
            Toast(repaired, repaired.Contains("could not") ? "error" : "gold");
            repaired = null;
        }
        // The settings file could not be read: the page keeps its own defaults, nothing
        // can be saved, and the defaults must not be written over the file that is there.
        if (ls.Unreadable is string why)
            Toast("The launcher's settings could not be read (" + why +
                "): they are not saved this time, so nothing is written over them. " +
                "Close the launcher and start it again.", "error");
        // The file was damaged: it was kept aside and a fresh one started, so the page
        // must say so instead of quietly using the defaults.
        if (ls.KeptBroken is string kept)
            Toast("The launcher's settings file was damaged and starts again from the " +
                "defaults; the old file is kept as " + Path.GetFileName(kept) + ".", "error");
        // The game's settings file could not be read: the launcher loaded its own
        // defaults instead, and must not write anything that could replace the file.
        if (ls.StoreProblem is string problem)
            Toast("The game's settings file could not be read (" + problem + "): the " +
                "launcher shows its own copies of the options and changes only the ones " +
                "you change.", "error");
        // The options schema is sent before the state, together with the launcher's own lists
        // under names with an l_ prefix.
        var schema = (JsonObject)JsonNode.Parse(Tables.OptionsText())!;
        schema["t"] = "schema";
        // The launcher's own lists go to the page with the schema.
        var launcher = Tables.Launcher;
        foreach (var list in new[] { "button_actions", "stick_actions", "menu_action",
            "pad_buttons", "games", "ui_languages", "switch_cheats", "switch_cheat_titles",
            "hdr_modes", "app_defaults" })
            schema["l_" + list] = launcher[list]!.DeepClone();
        Send(schema);
        SendState();
        ResendController();   // replay the last probe after a reload
        lock (gate)
        {
            // Notes appear once per version after an update unless turned off, and only the notes
            // for exactly the running version are sent.
            if (GameFiles.Str(ls.S, "notes_seen") != version && !ls.On("notes_hide_after_update"))
            {
                ls.S["notes_seen"] = version;   // marked as seen even when there is nothing to show
                ls.SaveQuiet();
                var fresh = Notes.Read(paths, 1)
                    .Where(n => Py.CompareTuples(Py.VersionTuple(n.Version), Py.VersionTuple(version)) == 0).ToList();
                if (fresh.Count > 0) SendNotes(fresh, afterUpdate: true);
            }
        }
    }

    /// A page file on its way out as html: the launcher's own option switches.
    string PageFilter(string html)
    {
        lock (gate)
        {
            // The wide rail and the text size are written into the html itself before the page
            // gets it.
            if (ls.On("rail_wide"))
                html = html.Replace("<div class=\"win\"", "<div class=\"win rwide\"");
            string size = GameFiles.Str(ls.S, "launcher_text_size");
            if (size is "large" or "larger")
                html = html.Replace("<html lang=\"en\"", $"<html lang=\"en\" class=\"text-{size}\"");
        }
        return html;
    }

    /// Files for the page: save and trophy pictures, the covers from the game files,
    /// a picked or chosen picture, and the menu music.
    (byte[] data, string mime)? LocalFile(string name)
    {
        // Save and trophy pictures, covers, a picked picture, the music and the chosen pictures
        // each have their own prefix or name.
        if (name.StartsWith("save/") || name.StartsWith("trophy/")) return PagePicture(name);
        if (name.StartsWith("gameart/")) return GameArtFile(name);
        if (name.StartsWith("artpick/"))
        {
            string? pick;
            // name[8..] drops "artpick/" and leaves the game key.
            lock (gate) artPicked.TryGetValue(name[8..], out pick);
            string? kind = pick != null ? ArtCrop.ImageKind(pick) : null;
            // The picked file is checked as a picture again each time it is served.
            return kind == null ? null : (File.ReadAllBytes(pick!), ArtCrop.Mime(kind));
        }
        if (name == "music/menu")
        {
            if (musicWav is not { } wav || !File.Exists(wav)) return null;
            return (File.ReadAllBytes(wav), "audio/wav");
        }
        string stem = Path.GetFileNameWithoutExtension(name);
        // Only the three game pictures and the banner can be served from a path in the settings,
        // whatever extension the URL has.
        if (stem is not ("art_u1" or "art_u2" or "art_u3" or "art_banner")) return null;
        string path;
        lock (gate) path = GameFiles.Str(ls.S, stem);
        if (path.Length == 0 || !File.Exists(path)) return null;
        string? mimeKind = ArtCrop.ImageKind(path);
        return mimeKind == null ? null : (File.ReadAllBytes(path), ArtCrop.Mime(mimeKind));
    }

    void RequestClose()
    {
        // The settings are saved before closed is set; after that, the game's handlers stop
        // sending to the window.
        lock (gate)
            try { ls.Save(); }
            catch (Exception e) { Log.Write("save at close: " + e.Message); }
        closed = true;
        host.Close();
    }

    // -- window place and shutdown --

    public WindowPlace.Saved LoadPlace() { lock (gate) return WindowPlace.Read(ls.S); }

    public void SavePlace(WindowPlace.Saved p, bool now)
    {
        // The place is stored on every call but written to disk only when now is true; otherwise
        // RequestClose or Shutdown writes it.
        lock (gate) { ls.S["window_place"] = WindowPlace.ToJson(p); if (now) ls.SaveQuiet(); }
    }

    /// Writes out whatever settings have not been saved yet before the process ends.
    public void Shutdown()
    {
        lock (gate) { try { ls.Save(); } catch { } }
    }

    static void OpenUrl(string url)
    {
        // Only absolute https URLs are opened; anything else is dropped without a message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }

    /// Shows a file in its folder, or opens a folder.
    static void OpenFolder(string path, string? select = null)
    {
        // On Windows, Explorer opens with the file selected; elsewhere the file's folder is opened
        // instead.
        if (select != null && File.Exists(select))
        {
            if (OperatingSystem.IsWindows())
            {
                System.Diagnostics.Process.Start("explorer.exe",
                    $"/select,\"{Path.GetFullPath(select)}\"");
                return;
            }
            path = Path.GetDirectoryName(Path.GetFullPath(select)) ?? path;
        }
        // The folder is created if it is missing, so the shell always has something to open.
        Directory.CreateDirectory(path);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// A picture chosen in advance for tests, instead of the file picker.
    internal static string? TestPick()
    {
        string? root = Environment.GetEnvironmentVariable("UNCHARTED_TEST_ROOT");
        // A pick is used only when both UNCHARTED_TEST_ROOT and UNCHARTED_TEST_PICK are set and
        // not empty.
        if (string.IsNullOrEmpty(root)) return null;
        string? pick = Environment.GetEnvironmentVariable("UNCHARTED_TEST_PICK");
        return string.IsNullOrEmpty(pick) ? null : pick;
    }
}
