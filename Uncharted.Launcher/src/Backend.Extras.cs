using System.IO.Compression;
using System.Text.Json.Nodes;
using Uncharted.Launcher.Host;
using Uncharted.Logic;

namespace Uncharted.Launcher;

/// Extra handlers: FSR 4 downloading, the pictures on the play buttons, preparing all
/// games, and the menu music.
public sealed partial class Backend
{
    /// <summary>
    /// Cleared by art.save; not kept across sessions.
    /// </summary>
    readonly Dictionary<string, string> artPicked = new(); // name -> picture, per session
    bool fsr4Busy;

    void RegisterExtras()
    {
    On("steam", SteamCommand);
    On("fsr4", m =>
    {
        // Repeated clicks during a download are ignored.
        if (fsr4Busy || (string?)m["id"] == "no") return;
        if ((string?)m["id"] != "yes")
        {
            // The download runs only when the same command comes back with id "yes".
            Ask("AMD FSR 4 files", "FSR 4 is not included with the port. This downloads the FSR 4 files " +
                "published by example-user/Q2RTX on GitHub (about 33 MB) into the fsr4_shaders folder, then builds " +
                "the port's faster versions of two of their passes on this PC. The files come from that third " +
                "party, not from this port, and AMD has not licensed them for this use: download them only if " +
                "you are fine with that.", "fsr4",
                new[] { ("yes", "Download", true), ("no", "Cancel", false) });
            return;
        }
        fsr4Busy = true;
        Send(new JsonObject { ["t"] = "fsr4", ["text"] = "Downloading…", ["busy"] = true });
        string? err;
        try
        {
            err = Upscalers.Fsr4Download(paths, t => Send(new JsonObject
                { ["t"] = "fsr4", ["text"] = t, ["busy"] = true }));
        }
        catch (Exception e) { err = e.Message; }
        // Cleared on every path, since Fsr4Download errors are caught.
        fsr4Busy = false;
        Send(new JsonObject { ["t"] = "fsr4", ["text"] = Upscalers.Fsr4Status(paths), ["busy"] = false });
        if (err != null) Toast("FSR 4 download failed: " + err, "error");
        SendState();
    });
    On("art", m =>
    {
        string key = (string?)m["key"] ?? "";
        // Only known games, so the page cannot set other settings.
        if (!Tables.GameKeys.Contains(key)) return;
        if ((bool?)m["reset"] == true)
        {
            // Empty means the launcher's own picture.
            lock (gate) { ls.S["art_" + key] = ""; ls.SaveQuiet(); }   // empty: back to the launcher's own
            SendState();
            return;
        }
        // The picker runs on the window thread; the save goes back to a task.
        host.Invoke(() =>
        {
            string? pick = TestPick() ?? host.PickFile("A picture for " + Tables.GameTitle(key), "Pictures (*.png, *.jpg, *.webp)", "*.png;*.jpg;*.jpeg;*.webp");
            if (pick == null) return;
            Task.Run(() =>
            {
                lock (gate) { ls.S["art_" + key] = pick; ls.SaveQuiet(); }
                SendState();
            });
        });
    });
    On("art.pick", m =>
    {
        // Only remembers the path and shows it: nothing touches the settings until the crop is saved.
        string key = (string?)m["key"] ?? "";
        if (!Tables.GameKeys.Contains(key)) return;
        host.Invoke(() =>
        {
            string? pick = TestPick() ?? host.PickFile("A picture for " + Tables.GameTitle(key), "Pictures (*.png, *.jpg, *.webp)", "*.png;*.jpg;*.jpeg;*.webp");
            if (pick == null) return;
            if (ArtCrop.ImageKind(pick) == null)
            {
                Toast("This image could not be opened: not a PNG, JPEG or WebP picture.", "error");
                return;
            }
            lock (gate) artPicked[key] = pick;
            Send(new JsonObject { ["t"] = "artpicked", ["key"] = key, ["url"] = $"/local/artpick/{key}?{DateTime.UtcNow.Ticks}" });
        });
    });
    On("art.save", m =>
    {
        string key = (string?)m["key"] ?? "";
        if (!Tables.GameKeys.Contains(key)) return;
        // "picked" applies only a picture picked in this session. "current" keeps the picture and
        // saves only the crop.
        string source = (string?)m["source"] ?? "current"; // current | picked | ours
        lock (gate)
        {
            if (source == "picked" && artPicked.TryGetValue(key, out var p)) ls.S["art_" + key] = p;
            else if (source == "ours") ls.S["art_" + key] = "";
            var crops = ls.S["art_crops"] as JsonObject ?? new JsonObject();
            crops[key] = ArtCrop.Normal(m["crop"]);
            // crops may be the node already under ls.S; a node can have only one parent, so a
            // clone is stored.
            ls.S["art_crops"] = crops.DeepClone();
            artPicked.Remove(key);
            ls.SaveQuiet();
        }
        SendState();
    });
    On("prepareAll", _ =>
    {
        if (GameBusy) return;
        string? first;
        lock (gate)
        {
            // Only games that are present, have a shader list, run a supported version and are not
            // prepared yet.
            prepQueue.Clear();
            foreach (string g in Tables.GameKeys)
                if (GameFiles.Available(ls.S, g) && Shaders.List(paths, g) != null && GameFiles.UnsupportedVersion(ls.S, g).Length == 0
                    && Shaders.Prepared(paths, ls.S, g) != true)
                    prepQueue.Enqueue(g);
            prepQueue.TryDequeue(out first);
        }
        if (first == null) { Toast("All three games are prepared.", "gold"); return; }
        Play(first, prepare: true);
    });
    }

    /// Adds the launcher to Steam as a game of its own, for every Steam user on this PC,
    /// with the first game's icon and artwork.
    void SteamCommand(JsonNode m)
    {
        string? steam = Steam.Folder();
        if (steam == null) { Toast("Steam was not found on this PC.", "error"); return; }
        // Steam writes its shortcuts back when it exits, over what is added now.
        if (Steam.Running()) { Toast("Close Steam first: it writes its shortcuts back when it exits.", "info"); return; }
        string folder;
        lock (gate) folder = GameFiles.GameFolder(ls.S, "u1");
        string target = ShortcutTarget();
        Directory.CreateDirectory(artCache);
        string icon = Path.Combine(artCache, "steam.ico");
        // No icon0 in the game folder: Steam shows its own icon.
        if (!ShortcutIcon.Write(folder, icon)) icon = "";
        List<string> users = Steam.UserConfigs(steam);
        foreach (string config in users)
        {
            Steam.AddShortcut(Path.Combine(config, "shortcuts.vdf"), "Uncharted", target, installation, icon);
            SteamArt.Write(folder, Path.Combine(config, "grid"), Steam.ShortcutId($"\"{target}\"", "Uncharted"));
        }
        Toast($"Uncharted was added to Steam for {users.Count} Steam user{(users.Count == 1 ? "" : "s")}.", "gold");
    }

    readonly Queue<string> prepQueue = new();

    /// Called on the run thread when the game ends: the next one in the 'prepare all'
    /// queue, or none at all. A failed or stopped preparation ends the queue.
    void NextPreparation(int code, bool stopping)
    {
        string? next;
        // Runs on the run thread, so the queue is used under gate, as 'prepare all' fills it. A
        // start made since the game ended (a new 'prepare all') owns the game and the queue.
        lock (gate)
        {
            if (GameBusy) return;
            // A stopped or failed preparation clears the rest of the queue.
            if (stopping || code != 0) { prepQueue.Clear(); return; }
            if (!prepQueue.TryDequeue(out next)) return;
        }
        // The next start goes to a new task, off the run thread that is ending.
        Task.Run(() => Play(next, prepare: true));
    }

    // The picture on the play buttons: the cover of each game from its own menu,
    // found once and kept in the launcher's folder; the launcher's own pictures stand
    // in while the games' files are not here.
    readonly object artGate = new(), artMake = new();
    readonly string artCache;
    string? gameArtFolder;
    Dictionary<string, string>? gameArt;
    bool gameArtPending, gameArtFresh;   // pending: unpacking matching files on a task; fresh: the launcher made this picture
    long gameArtStamp;
    void StartGameArt()
    {
        string folder;
        lock (gate) folder = GameFiles.GameFolder(ls.S, "u1");
        lock (artGate)
        {
            // No new work for the same folder once covers exist or are being made.
            if (folder == gameArtFolder && (gameArt != null || gameArtPending)) return;
            gameArtFolder = folder;
            gameArt = null;
            gameArtPending = false;
            // Without the menu file, gameArt stays null and the bundled pictures show.
            if (folder.Length == 0 || GameArt.MenuPak(folder) == null) return;
            string key = Path.Combine(artCache, "covers.key");
            // All covers and the key file are cached: they are read here, without a task.
            if (File.Exists(key) && Tables.GameKeys.All(g => File.Exists(Path.Combine(artCache, $"cover_{g}.png"))))
                try
                {
                    lock (artMake) gameArt = GameArt.Covers(folder, artCache);
                    gameArtStamp = File.GetLastWriteTimeUtc(key).Ticks;
                    if (gameArt != null) return;
                }
                catch { }
            gameArtPending = true;
        }
        Task.Run(() =>
        {
            Dictionary<string, string>? made = null;
            try { lock (artMake) made = GameArt.Covers(folder, artCache); }
            catch (Exception e) { Log.Write("covers from the game files: " + e.Message); }
            lock (artGate)
            {
                // The first-game folder changed in the meantime: this result is dropped.
                if (gameArtFolder != folder) return;
                gameArt = made;
                gameArtFresh = made != null;
                gameArtPending = false;
                // A new stamp changes the picture URLs so the page loads the new covers.
                gameArtStamp = DateTime.UtcNow.Ticks;
            }
            SendState();
        });
    }

    (byte[] data, string mime)? GameArtFile(string name)
    {
        string key = name["gameart/".Length..];
        if (gameArt == null || !gameArt.TryGetValue(key, out var p) || !File.Exists(p)) return null;
        return (File.ReadAllBytes(p), "image/png");
    }

    // The menu music from the first game's files: decoded once and kept in the
    // launcher's folder; the home page's player reads whatever is there.
    bool musicBusy;
    string? musicWav;
    void RequestMusic()
    {
        // A decoded file is reused; a decode already running is not started twice.
        if (musicWav != null) { Send(new JsonObject { ["t"] = "music", ["url"] = "/local/music/menu" }); return; }
        if (musicBusy) return;
        string folder;
        lock (gate) folder = GameFiles.GameFolder(ls.S, "u1");
        // No first-game folder or no music file: the page hears that there is none.
        if (folder.Length == 0 || GameMusic.MenuThemeFile(folder) == null)
        {
            Send(new JsonObject { ["t"] = "music", ["none"] = true });
            return;
        }
        musicBusy = true;
        Task.Run(() =>
        {
            try { musicWav = GameMusic.MenuWav(folder, artCache); }
            catch (Exception e) { Log.Write("music from the game files: " + e.Message); }
            musicBusy = false;
            Send(musicWav == null
                ? new JsonObject { ["t"] = "music", ["none"] = true }
                : new JsonObject { ["t"] = "music", ["url"] = "/local/music/menu" });
        });
    }
}
