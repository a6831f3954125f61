/*
 * Serves the saves, checkpoints and trophies pages and the home page's Continue button. Each
 * command turns the page's game into a known key, reads that game's save folder from the settings
 * under gate, and answers with one JSON message built from Saves and Trophies. Loading a save goes
 * through LoadSave: Play gets a StartInto plus one callback that writes the save request just
 * before the process starts and another that withdraws that request after the game exits. While no
 * game runs, a FileSystemWatcher on the folder above the save folder calls SavesChanged, which
 * waits for one quiet second and then resends the shown saves page and the Continue card.
 * PagePicture serves the picture URLs those messages contain.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Uncharted.Launcher.Host;
using Uncharted.Logic;

namespace Uncharted.Launcher;

/// The launcher pages' commands: the home page's own Continue button, and each game's
/// Saves, Checkpoints and Trophies pages.
public sealed partial class Backend
{
    /// <summary>
    /// Binds each page command name to its handler in cmds; OnMessage runs every handler on a task
    /// of its own, so none of them runs on the window's thread.
    /// </summary>
    void RegisterPages()
    {
    On("saves", m => SendSaves(Game(m)));
    // A missing kind is read as a campaign save; a missing digit becomes -1 and goes on to
    // LoadSave unchanged.
    On("saves.load", m => LoadSave(Game(m), (string?)m["kind"] ?? "game",
                                   ((int?)m["digit"]) ?? -1, ""));
    // With no save folder or no campaign save, Continue becomes a plain start of the game;
    // otherwise the latest save is loaded by its digit, and the suffix ends up in the start line
    // of the run log.
    On("continue", m =>
    {
        // Started from the launcher's home page.
        string g = Game(m);
        string? dir;
        lock (gate) dir = Saves.SavedataDir(paths, ls.S, g);
        // The is-not pattern also matches a null from Saves.Latest, so this one condition covers
        // both a missing folder and an empty one.
        if (dir == null || Saves.Latest(dir, Saves.GameNumber(g)) is not { } latest)
        {
            Play(g, prepare: false);
            return;
        }
        LoadSave(g, "game", latest.Digit, " (Continue on the home page)");
    });
    // The page sends the checkpoint's task id. A missing one becomes -1, which the unchecked cast
    // to uint turns into 4294967295, so it matches only a checkpoint with that exact task.
    On("checkpoints.play", m =>
    {
        // Practice mode straight into the chosen checkpoint.
        string g = Game(m); int n = Saves.GameNumber(g);
        if (GameBusy) { Toast("Close the game first.", "info"); return; }
        var cp = Saves.Checkpoints(n)
            .FirstOrDefault(x => x.Task == (uint)((long?)m["task"] ?? -1));
        if (cp == null) { Toast("That checkpoint is not in this game's list.", "error"); return; }
        // The task goes to the game as eight lowercase hex digits, so task 1234 is sent as
        // 000004d2; the long text is only the start line written to the run log.
        Play(g, prepare: false, into: new StartInto("BB_START_CHECKPOINT", $"{cp.Task:x8}",
            $"checkpoint #{cp.Number} {cp.Name} (chapter {cp.Chapter} {cp.ChapterTitle}, task {cp.Task:x8}), practice mode"));
    });
    // The save folder is resolved first, so a game without one returns quietly; only after that is
    // a running game refused with a notice.
    On("saves.delete", m =>
    {
        string g = Game(m);
        int digit = (int?)m["digit"] ?? -1;
        string kind = (string?)m["kind"] ?? "game";
        string? dir;
        lock (gate) dir = Saves.SavedataDir(paths, ls.S, g);
        if (dir == null) return;
        if (GameBusy) { Toast("Close the game before removing a save.", "info"); return; }
        int n = Saves.GameNumber(g);
        // Only a save the lists still show can be deleted; its folder names the files to remove.
        string? folder = kind switch
        {
            "game" => Saves.Games(dir, n).FirstOrDefault(s => s.Digit == digit)?.Folder,
            "practice" => Saves.Practice(dir, n).FirstOrDefault(s => s.Digit == digit)?.Folder,
            "undo" => Saves.Undo(dir, n)?.Folder,
            _ => null,
        };
        if (folder == null) return;
        try
        {
            // The pattern `is "game" or "undo"` binds tighter than &&, so the pending request is
            // cancelled only for a campaign or Undo delete whose digit is the active one.
            if (kind is "game" or "undo" && digit == Saves.ActiveDigit(dir, n))
                Saves.CancelRequest(dir, n);            // do not resend a save being removed
            Saves.DeleteSaveParts(dir, folder);
            // The page is refreshed before the notice, so the removed save is already gone from
            // the list when the toast appears.
            SendSaves(g);
            Toast(kind == "undo" ? "The copy before the last checkpoint load is removed."
                : kind == "practice" ? "The practice save is removed." : "The save is removed.", "gold");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            SendSaves(g);   // nothing was removed; what the page shows is what is on disk
            Toast(e.Message, "error");
        }
    });
    On("saves.open", m =>
    {
        string? dir;
        lock (gate) dir = Saves.SavedataDir(paths, ls.S, Game(m));
        if (dir == null) return;
        // If the save folder does not exist yet, its parent is opened instead; OpenFolder creates
        // whatever folder it is given when that folder is missing.
        try { OpenFolder(Directory.Exists(dir) ? dir : Path.GetDirectoryName(dir)!); }
        catch (Exception e) { Toast(e.Message, "error"); }
    });
    On("checkpoints", m => SendCheckpoints(Game(m)));
    // force reloads the trophy set from the game files instead of using the copy kept in
    // trophySets.
    On("trophies", m => SendTrophies(Game(m), force: (bool?)m["force"] == true));
    On("report", ReportCommand);
    }

    // The zip a player attaches to a problem report, made on the desktop.
    void ReportCommand(JsonNode m)
    {
        JsonObject s;
        // The settings are copied under gate, so Report.Make can take as long as it needs outside
        // the lock while other commands keep changing ls.S.
        lock (gate) s = (JsonObject)ls.S.DeepClone();
        try
        {
            // SpecialFolderOption.Create makes the desktop folder when it is missing; Report.Make
            // returns the path of the zip it wrote there.
            string zip = Report.Make(paths, s, version, Log.FilePath!, vramMib,
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.Create));
            // Named before the folder opens, so a folder that does not open still leaves the
            // player knowing where the zip is.
            Toast("The report is on your desktop: " + Path.GetFileName(zip) + ". Attach it to your message.", "gold");
            // The zip is passed as the file to select: on Windows, Explorer opens with it
            // highlighted, and elsewhere its folder opens.
            OpenFolder(Path.GetDirectoryName(zip)!, zip);
        }
        catch (Exception e) { Toast(e.Message, "error"); }
    }

    // Starts the game straight into a save, or into its Undo copy.
    void LoadSave(string g, string kind, int digit, string how)
    {
        // This check comes before anything is written, so a busy game leaves the save folder
        // untouched; Play checks again through ClaimIdle.
        if (GameBusy)
        {
            Toast("Close the game first: Load starts it at that game.", "info");
            return;
        }
        string? dir;
        lock (gate) dir = Saves.SavedataDir(paths, ls.S, g);
        if (dir == null) return;
        int n = Saves.GameNumber(g);
        // The environment carries only BB_START_CONTINUE=1; the save itself is named by the
        // request written in aboutToStart. For digit 0 the start text ends in "(game 1)".
        StartInto into = new("BB_START_CONTINUE", "1",
            "straight into save " + kind switch
            {
                "undo" => "the Undo copy",
                _ => Saves.CampaignName(n, digit) + $" (game {digit + 1})",
            } + how);
        // Both callbacks capture request: aboutToStart sets it, and aboutToShow, which runs after
        // the game exits, cancels exactly that request.
        string? request = null;
        Play(g, prepare: false, into: into,
            aboutToStart: () =>
            {
                try
                {
                    if (kind == "undo") request = Saves.RequestUndo(dir, n);
                    else
                    {
                        // A practice save is first turned into a campaign save. KeepPractice
                        // returns the digit the save now has, and both the text and the request
                        // use that new digit.
                        if (kind == "practice")
                        {
                            // The practice save becomes a game save first.
                            digit = Saves.KeepPractice(dir, n, digit);
                            // into is the same object Play holds, so changing Text here changes
                            // the start line Play writes to the run log after this callback
                            // returns.
                            into.Text = "straight into save " + $"{Saves.CampaignName(n, digit)} (game {digit + 1})" + how;
                            Toast($"The practice save is now game {digit + 1}.", "gold");
                        }
                        request = Saves.RequestContinue(dir, n, digit);
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // The page is refreshed to show the folder as it now is. The exception is
                    // rethrown so Play's catch gives back the lease and the starting flag and
                    // reports that the game could not start.
                    SendSaves(g);
                    throw;
                }
            },
            aboutToShow: () => { if (request != null) Saves.CancelRequest(dir, n, request); });
    }

    // Continue on the home page: the game's most recent campaign save and the
    // checkpoint found in it.
    JsonObject? ContinueInfo(JsonObject s, string g)
    {
        // Called from BuildState and SavesChanged with a copy of the settings, so it reads s and
        // never ls.S.
        try
        {
            string? dir = Saves.SavedataDir(paths, s, g);
            // While the game runs, the save folder is not read and the Continue card is left out.
            if (dir == null || GameBusy || Saves.Latest(dir, Saves.GameNumber(g)) is not { } latest) return null;
            Checkpoint cp = latest.Checkpoint;
            // chapter is sent only for a known checkpoint; the chapter title and the date are sent
            // either way.
            return new JsonObject
            {
                ["game"] = g,
                ["digit"] = latest.Digit,
                ["known"] = cp.Known,
                ["chapter"] = cp.Known ? cp.Chapter : null,
                ["chapterTitle"] = cp.ChapterTitle,
                ["date"] = latest.When.ToString("yyyy-MM-dd HH:mm"),
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder leaves the Continue card out instead of failing the whole state
            // message.
            return null;
        }
    }

    /// The game a page command asks about. Anything the page did not send (or sent
    /// outside the launcher's list) means the first game, so a bad message cannot pick
    /// another game's folders.
    static string Game(JsonNode m)
    {
        string? g = (string?)m["game"];
        return g != null && Tables.GameKeys.Contains(g) ? g : "u1";
    }

    void SendSaves(string g)
    {
        string? dir;
        lock (gate) dir = Saves.SavedataDir(paths, ls.S, g);
        savesShown = g;         // traffic in this folder refreshes this page
        // WatchSaves moves the watcher to this game's folder, so the page follows whichever game
        // it shows.
        WatchSaves(dir);

        int n = Saves.GameNumber(g);
        var games = new JsonArray();
        var practice = new JsonArray();
        JsonObject? undo = null;
        // While the game runs, the page gets empty lists with running set, and no save file is
        // opened.
        if (GameBusy)
        {
            Send(new JsonObject { ["t"] = "saves", ["game"] = g, ["running"] = true,
                                  ["games"] = games, ["practice"] = practice,
                                  ["undo"] = null, ["folder"] = dir, ["noFolder"] = dir == null });
            return;
        }
        // A picture URL has p or u before the digit for practice and Undo saves and no letter for
        // campaign saves, as PagePicture expects. Practice save 2 of u1 becomes
        // /local/save/u1/p2?ticks, and the ticks change whenever the picture file is rewritten.
        JsonObject Item(GameSave s, string kind) => new()
        {
            ["digit"] = s.Digit,
            ["playing"] = s.Playing,
            ["picture"] = s.Picture == null ? null
                : $"/local/save/{g}/{(kind == "game" ? "" : kind[..1])}{s.Digit}?{File.GetLastWriteTimeUtc(s.Picture).Ticks}",
            ["chapter"] = s.Checkpoint.Known ? s.Checkpoint.Chapter : null,
            ["chapterTitle"] = s.Checkpoint.ChapterTitle,
            ["number"] = s.Checkpoint.Number,
            ["name"] = s.Checkpoint.Name,
            ["date"] = s.Date,
            ["known"] = s.Checkpoint.Known,
            ["new"] = s.New,
        };
        // Without a save folder the lists stay empty, and noFolder tells the page why.
        if (dir != null)
        {
            foreach (var s in Saves.Games(dir, n)) games.Add(Item(s, "game"));
            foreach (var s in Saves.Practice(dir, n)) practice.Add(Item(s, "practice"));
            if (Saves.Undo(dir, n) is { } u) undo = Item(u, "undo");
        }

        Send(new JsonObject { ["t"] = "saves", ["game"] = g, ["games"] = games, ["practice"] = practice,
                              ["undo"] = undo, ["folder"] = dir, ["noFolder"] = dir == null });
    }

    // The checkpoints page: the game's list of checkpoints, and the one the active
    // save is at when the save folder can be read.
    void SendCheckpoints(string g)
    {
        string? dir;
        lock (gate) dir = Saves.SavedataDir(paths, ls.S, g);
        int n = Saves.GameNumber(g);
        Checkpoint? now = null;
        // The active save's checkpoint is read only when the folder exists and no game runs;
        // ActiveDigit chooses which campaign file is read.
        if (dir != null && Directory.Exists(dir) && !GameBusy)
            now = Saves.ReadCheckpoint(n, Path.Combine(dir,
                Saves.CampaignName(n, Saves.ActiveDigit(dir, n))));
        var list = new JsonArray();
        foreach (var cp in Saves.Checkpoints(n))
            list.Add(new JsonObject
            {
                ["number"] = cp.Number,
                ["chapter"] = cp.Chapter,
                ["chapterTitle"] = cp.ChapterTitle,
                ["name"] = cp.Name,
                ["row"] = cp.Row,
                ["task"] = cp.Task,
            });
        // nowRow and nowName stay null for an unknown checkpoint, and a checkpoint number of 0 or
        // less is left out of the name, which gives "Chapter 3 · title".
        Send(new JsonObject
        {
            ["t"] = "checkpoints",
            ["game"] = g,
            ["list"] = list,
            ["nowRow"] = now is { Known: true } ? now.Row : null,
            ["nowName"] = now is { Known: true } ? $"Chapter {now.Chapter} · {now.ChapterTitle}" + (now.Number > 0 ? $" · checkpoint {now.Number}" : "") : null,
        });
    }

    // The saves page shown, and the folder the save watcher is on.
    string? savesShown, watchedRoot;
    /// <summary>
    /// Created and replaced under gate by WatchSaves; its events are raised only while run is null.
    /// </summary>
    FileSystemWatcher? savesWatcher;
    /// <summary>
    /// The pending one-second wait of SavesChanged; each new file event cancels the wait before it.
    /// </summary>
    CancellationTokenSource? savesDebounce;

    /// Watches the folder that holds the save folders while no game runs, so the page
    /// follows changes made outside the launcher; renames count too. After the game
    /// closes, the page is refreshed once.
    void WatchSaves(string? savedata)
    {
        // The watcher sits on the parent of the save folder, so the save folder itself being
        // created, renamed or removed is seen too.
        string? root = savedata != null ? Path.GetDirectoryName(savedata) : null;
        lock (gate)
        {
            // For the same folder, only the event switch is updated: a call during a run silences
            // the watcher, and a later call turns it back on.
            if (root == watchedRoot && savesWatcher != null)
            {
                savesWatcher.EnableRaisingEvents = run == null;
                return;
            }
            // A different folder, or none, first disposes the old watcher, so there is at most
            // one.
            savesWatcher?.Dispose();
            savesWatcher = null;
            watchedRoot = root;
            // A folder that does not exist yet is recorded as watchedRoot but gets no watcher;
            // because savesWatcher stays null, the next call with the same root tries again.
            if (root == null || !Directory.Exists(root)) return;
            try
            {
                var w = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                };
                // Renamed uses a different delegate type, so it needs a lambda of its own.
                FileSystemEventHandler change = (_, _) => SavesChanged();
                w.Changed += change;
                w.Created += change;
                w.Deleted += change;
                w.Renamed += (_, _) => SavesChanged();
                w.EnableRaisingEvents = run == null;
                savesWatcher = w;
            }
            catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
            {
                // A folder that cannot be watched is only logged: the page still works but no
                // longer refreshes by itself.
                Log.Write("saves: not watched: " + e.Message);
            }
        }
    }

    void SavesChanged()
    {
        var c = new CancellationTokenSource();
        // Each call swaps in a new token and cancels the previous one, so a burst of file events
        // ends in a single refresh one second after the last event.
        Interlocked.Exchange(ref savesDebounce, c)?.Cancel();
        Task.Delay(1000, c.Token).ContinueWith(t =>
        {
            // Skipped if a game started during the wait; SavesWhileRunning(false) calls this again
            // when the game ends.
            if (t.IsCanceled || run != null) return;
            if (savesShown is { } g) SendSaves(g);
            JsonObject s;
            lock (gate) s = (JsonObject)ls.S.DeepClone();
            // The Continue card is resent for the start game, falling back to u1 like BuildState,
            // because a change in the folder can change which save is the latest.
            string cgame = GameFiles.Str(s, "start") is { } x && Tables.GameKeys.Contains(x) ? x : "u1";
            Send(new JsonObject { ["t"] = "cont", ["cont"] = ContinueInfo(s, cgame) });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Play calls this with true when the run begins and OnGameExit with false when it ends; the
    /// end sets off one refresh through SavesChanged to show what the game wrote.
    /// </summary>
    void SavesWhileRunning(bool running)
    {
        lock (gate)
            if (savesWatcher != null)
                try { savesWatcher.EnableRaisingEvents = !running; }
                catch (Exception) { }

        if (!running) SavesChanged();
    }

    /// <summary>
    /// Trophy sets by game key, kept until a forced reload; a load that returned null is stored and
    /// kept the same way.
    /// </summary>
    readonly Dictionary<string, TrophySet> trophySets = new();

    void SendTrophies(string g, bool force)
    {
        TrophySet? t;
        string? userDir;
        lock (gate)
        {
            // One lock covers both the cache lookup and the settings read, so force reloads and
            // reads cannot interleave.
            if (force || !trophySets.TryGetValue(g, out t)) trophySets[g] = t = Trophies.Load(paths, ls.S, g);
            string usr = GameFiles.Str(ls.S, "user_dir").Trim();
            // An empty user_dir setting means the port's default user folder, as in BenchUserDir.
            userDir = usr.Length > 0 ? usr : paths.UserDir;
        }
        if (t == null)
        {
            Send(new JsonObject { ["t"] = "trophies", ["game"] = g, ["none"] = true });
            return;
        }
        // Unlocks maps trophy id to Unix seconds; a trophy missing from the map is sent with when
        // set to null, and the others as a local date such as "05 Mar 2024".
        var unlocked = Trophies.Unlocks(userDir, t.NpCommId);
        var list = new JsonArray();
        foreach (var tr in t.Trophies)
        {
            unlocked.TryGetValue(tr.Id, out long when);
            list.Add(new JsonObject
            {
                ["id"] = tr.Id,
                ["grade"] = tr.Grade,
                ["hidden"] = tr.Hidden,
                ["name"] = tr.Name,
                ["detail"] = tr.Detail,
                ["when"] = unlocked.ContainsKey(tr.Id) ? DateTimeOffset.FromUnixTimeSeconds(when).LocalDateTime.ToString("dd MMM yyyy") : null,
                ["icon"] = $"/local/trophy/{g}/TROP{tr.Id:000}.PNG",
            });
        }

        Send(new JsonObject { ["t"] = "trophies", ["game"] = g, ["title"] = t.Title, ["list"] = list });
    }

    /// Picture bytes for save/<game>/<digit> (a campaign), save/<game>/u<digit> (its
    /// Undo copy), save/<game>/p<digit> (a practice save) or trophy/<game>/<TROPnnn|ICON0>.PNG.
    /// The folders are built from the launcher's own numbering and the names are
    /// checked: no file with another name can be reached.
    (byte[] file, string mime)? PagePicture(string name)
    {
        // Exactly three parts are required, such as save/u1/p2 or trophy/u1/TROP001.PNG, and the
        // middle one must be one of the launcher's game keys.
        string[] p = name.Split('/');
        if (p.Length != 3 || !Tables.GameKeys.Contains(p[1])) return null;
        // A leading letter sets the kind; without one the kind is g and the whole part is the
        // digit. "p2" gives practice digit 2, "3" gives campaign digit 3, and any other letter
        // goes to the campaign list with the number after it.
        char kind = p[2].Length > 0 && char.IsAsciiLetter(p[2][0]) ? p[2][0] : 'g';
        if (p[0] == "save" && int.TryParse(kind == 'g' ? p[2] : p[2][1..], out int digit))
        {
            string? dir;
            lock (gate) dir = Saves.SavedataDir(paths, ls.S, p[1]);
            // No save picture is read while the game runs.
            if (dir == null || GameBusy) return null;
            int n = Saves.GameNumber(p[1]);
            // The Undo case ignores the digit, because Saves.Undo returns one save per game.
            GameSave? s = kind switch
            {
                'u' => Saves.Undo(dir, n),
                'p' => Saves.Practice(dir, n).FirstOrDefault(x => x.Digit == digit),
                _ => Saves.Games(dir, n).FirstOrDefault(x => x.Digit == digit),
            };
            if (s?.Picture == null) return null;
            return (Saves.ReadAllShared(s.Picture), "image/png");
        }
        // The pattern allows only TROP followed by digits, or ICON0, ending in .PNG, so no
        // separator or other name reaches Path.Combine.
        if (p[0] == "trophy" && System.Text.RegularExpressions.Regex.IsMatch(p[2], @"^(TROP\d+|ICON0)\.PNG$"))
        {
            string path = Path.Combine(Trophies.CacheFolder(paths, p[1]), p[2]);
            if (!File.Exists(path)) return null;
            return (Saves.ReadAllShared(path), "image/png");
        }
        return null;
    }
}
