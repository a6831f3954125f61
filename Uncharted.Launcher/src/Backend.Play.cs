/*
 * Starts and follows one game process at a time for this installation. Play claims the starting
 * flag through ClaimIdle and an installation-wide "game" lease, builds the environment from the
 * settings, writes the log header and starts GameRun. OnGameLine passes each output line through
 * the optional SpeedCheck and through RunWatch; OnGameExit gives back the run and the lease,
 * reports the result, imports controls the game changed, and goes on to the next prepare-all step.
 * run, starting and gameLease change under gate, where GameBusy and ClaimIdle read them, and the
 * status texts feed BuildState.
 */
using System.Text.Json.Nodes;
using Uncharted.Logic;

namespace Uncharted.Launcher;

/// Starting and watching the game: its output, its exit, and the benchmarks.
public sealed partial class Backend
{
    /// <summary>
    /// Set under gate once the process exists and cleared in OnGameExit; non-null means this
    /// launcher has a game running.
    /// </summary>
    GameRun? run;
    RunWatch? watch;
    StreamWriter? runLog;
    /// <summary>
    /// Read by BuildState and PrepStatus; statusText also becomes the crash notice that OnGameExit
    /// returns.
    /// </summary>
    string? statusText, statusKind, prepText;
    /// <summary>
    /// Sent with every log message as the page's line limit.
    /// </summary>
    const int MaxLogLines = 6000;
    SpeedCheck? speed;
    (string game, DateTime startUtc)? benchRun;
    /// <summary>
    /// True from ClaimIdle until run is stored or the start fails, so nothing else can start or
    /// touch the game's files in between.
    /// </summary>
    bool starting;
    /// <summary>
    /// Held for the whole run and disposed in OnGameExit, or in Play's catch when the start fails.
    /// </summary>
    Instances.Lease? gameLease;

    /// How the game is asked to start straight into a save or a checkpoint.
    public sealed record StartInto(string Env, string Value, string Text)
    {
        /// <summary>
        /// Text is settable so LoadSave can change it after turning a practice save into a campaign
        /// save; the other positional members stay init-only.
        /// </summary>
        public string Text { get; set; } = Text;
    }

    void RegisterPlay()
    {
        On("play", m => Play((string?)m["game"], (bool?)m["prepare"] ?? false,
            (bool?)m["collection"] ?? false, (bool?)m["bench"] ?? false));
        On("bench", m =>
        {
            bool quick = (bool?)m["quick"] ?? false;
            // A full benchmark runs only when Benchmarks supports one for this port; otherwise,
            // and for a quick request, a speed check run starts the start game.
            if (!quick && Benchmarks.Supported(paths))
            {
                Play(null, false, false, false, null, true);
                return;
            }
            if (!quick)
                Send(new JsonObject { ["t"] = "bench", ["note"] = "This version of the port has no built-in " +
                    "benchmark yet: the quick speed check runs instead (play or stand still, then close the game)." });
            Play(null, false, false, true);
        });
        On("bench.history", _ => SendBenchHistory(null));
        // Stop goes to the current run, if there is one; OnGameExit reads Stopping to tell a stop
        // from a crash.
        On("stop", _ => run?.Stop());
        On("prepAgain", _ =>
        {
            if (GameBusy) return;
            // The start game's record of preparation is dropped under gate before the preparation
            // run starts.
            lock (gate) Shaders.ForgetPreparation(paths, ls.S, GameFiles.Str(ls.S, "start"));
            Play(null, prepare: true);
        });
    }

    /// Starts the game and hands its output and its end to OnGameLine and OnGameExit.
    /// Everything taken before the run begins is given back when the start fails.
    void Play(string? game, bool prepare = false, bool collection = false, bool speedCheck = false,
        StartInto? into = null, bool benchmark = false, Action? aboutToStart = null, Action? aboutToShow = null)
    {
        // ClaimIdle sets starting under gate. Every early return below calls ReleaseIdle, the
        // catch clears starting, and a successful start clears it together with setting run, so no
        // path leaves starting set.
        if (!ClaimIdle()) { Toast("The game is already running.", "info"); return; }
        string start;
        bool available;
        lock (gate)
        {
            // A game the page names, else the start game, else the first one.
            start = game != null && Tables.GameKeys.Contains(game) ? game
                : GameFiles.Str(ls.S, "start") is { } x && Tables.GameKeys.Contains(x) ? x : "u1";
            available = GameFiles.Available(ls.S, start);
        }
        if (!available)
        {
            ReleaseIdle();
            Toast("Choose the folder of " + Tables.GameTitle(start) + " (the one with its executable) on the Game page.", "info");
            Go("game");
            return;
        }
        // The role is held for the whole run, so another launcher of this installation cannot
        // start the game beside it.
        gameLease = Instances.Claim("game", installation);
        if (gameLease == null)
        {
            ReleaseIdle();
            Toast("Another launcher of this installation is running the game.", "info");
            return;
        }
        bool minimized = false;
        bool closeOnPlay;
        try
        {
            Dictionary<string, string> env;
            string header, logDir;
            lock (gate)
            {
                // Build takes the game's own controls into the settings, so it works on ls.S.
                env = GameEnv.Build(paths, ls.S, start, vramMib);
                header = GameEnv.LogHeader(paths, ls.S, version, start);
                logDir = GameEnv.LogLocation(paths, ls.S).Dir;
                closeOnPlay = ls.On("close_on_play");
            }
            // Preparation, the collection menu, a save or checkpoint start and the benchmark are
            // all asked for through environment variables added to the ones built from the
            // settings.
            if (prepare) env["BB_PREPARE_ONLY"] = "1";
            // As --print-env --collection: the game opens on the collection's menu.
            if (collection) env.Remove("BB_SKIP_COLLECTION_MENU");
            if (into != null) env[into.Env] = into.Value;
            if (benchmark)
            {
                env["BB_BENCHMARK"] = "1";
                // Only reports written after this moment are this run's.
                benchRun = (start, DateTime.UtcNow);
            }
            // A speed check gets a fresh SpeedCheck, which OnGameLine feeds and OnGameExit reads.
            if (speedCheck) speed = new SpeedCheck();
            string title = Tables.GameTitle(start);
            // A new RunWatch for each run, so nothing from the last run's output carries over.
            watch = new RunWatch(title, prepare);
            prepText = null;
            Status(prepare ? "Preparing shaders for " + title + "…" : "Starting " + title + "…");
            // The run log is opened before the process starts, and the header goes both to the
            // file and to the page's log.
            runLog = GameEnv.OpenRunLog(logDir);
            GameEnv.WriteLogText(runLog, header);
            AppendLog(header);
            // Just before the process: LoadSave writes its save request here.
            aboutToStart?.Invoke();
            if (into != null)
            {
                // Read after aboutToStart, which may have changed the text.
                string line = "Starting " + into.Text + "\n";
                GameEnv.WriteLogText(runLog, line);
                AppendLog(line);
            }
            // The handlers are attached before Begin, so no line and no exit can arrive before
            // they are in place.
            GameRun r = GameRun.Start(paths, env);
            r.OnLine += OnGameLine;
            // minimized is captured by reference and set only after this try succeeds, so the exit
            // handler knows whether this run put the window away.
            r.OnExit += code =>
            {
                string? crash = OnGameExit(code, start);
                aboutToShow?.Invoke();
                // The window comes back only when the run put it away.
                if (!minimized || closed) return;
                host.Activate();
                if (crash != null) host.Attention("The game stopped", crash);
            };
            // run and starting change in one lock, so GameBusy and ClaimIdle never see a moment
            // where neither is set.
            lock (gate)
            {
                run = r;
                starting = false;
            }
            // The saves watcher is silenced before Begin, so the game's own writes do not refresh
            // the page while it plays.
            SavesWhileRunning(true);
            SendState();
            r.Begin();
        }
        catch (Exception e)
        {
            // Everything set up for the run is undone: the log is closed, the run's helpers are
            // dropped, and the lease and the starting flag are given back under gate.
            try { runLog?.Dispose(); }
            catch { }
            runLog = null;
            watch = null;
            speed = null;
            benchRun = null;
            statusText = statusKind = null;
            lock (gate)
            {
                gameLease?.Dispose();
                gameLease = null;
                starting = false;
            }
            Toast("The game could not start: " + e.Message, "error");
            SendState();
            return;
        }
        // The window is minimized only after a successful start, because a failed one has already
        // returned inside the catch.
        if (closeOnPlay)
        {
            minimized = true;
            host.Minimize();
        }
    }

    void Status(string? text, string kind = "gold")
    {
        statusText = text;
        statusKind = kind;
    }

    /// The game runs or is starting, here or from another launcher of this installation.
    bool GameBusy
    {
        // The lock covers this launcher's own fields; Instances.Held then reports a game started
        // by another launcher of the same installation.
        get
        {
            lock (gate)
            {
                if (run != null || starting) return true;
            }
            return Instances.Held("game", Instances.Installation(paths.PortDir));
        }
    }

    /// Keeps the game from starting while something else works on its files.
    bool ClaimIdle()
    {
        lock (gate)
        {
            // The check and the claim happen in one lock, so two commands cannot both claim the
            // game.
            if (run != null || starting || Instances.Held("game", Instances.Installation(paths.PortDir)))
                return false;
            starting = true;
            return true;
        }
    }

    void ReleaseIdle()
    {
        lock (gate) starting = false;
    }

    void OnGameLine(string line)
    {
        // Each line goes to the speed check first, which may yield a live frame rate for the page.
        if (speed?.Line(line) is string fps)
            Send(new JsonObject { ["t"] = "bench", ["live"] = true, ["fps"] = fps });
        RunWatch? w = watch;
        if (w == null) return;
        bool show;
        // RunWatch is used under its own lock; Line returns whether the line belongs in the logs.
        lock (w) show = w.Line(line);
        if (show)
        {
            try
            {
                // A failed write to the run log is ignored, so the line still reaches the page and
                // the status.
                if (runLog is { } log)
                    lock (log) GameEnv.WriteLogText(log, line);
            }
            catch { }
            // Only the page's copy of a line passes through Privacy.Clean in AppendLog; the run
            // log file gets the line as it came.
            if (!closed) AppendLog(line);
        }
        // Once the launcher has closed, no messages go to the window.
        if (closed) return;
        if (w.Status != null) Status(w.Status);
        if (w.PrepText != null) prepText = w.PrepText;
        // A run message goes to the page only when the watch has a status or a preparation text.
        if (w.Status != null || w.PrepText != null)
            Send(new JsonObject { ["t"] = "run", ["status"] = statusText, ["prep"] = prepText,
                                  ["percent"] = w.PrepPercent, ["entered"] = w.Entered });
    }

    /// Returns the status when the game crashed, for the window's notice.
    string? OnGameExit(int code, string start)
    {
        // Runs from the exit handler Play attached, once per run.
        RunWatch w = watch!;
        SpeedCheck? check = speed;
        if (check != null)
        {
            speed = null;
            SpeedResult result = check.Result();
            Send(new JsonObject { ["t"] = "bench", ["done"] = true, ["windows"] = result.Windows,
                                  ["avg"] = result.Avg, ["low"] = result.Low, ["worst"] = result.Worst });
        }
        bool stopping = run?.Stopping ?? false;
        // Exit codes 60 to 63 of a benchmark run are set aside here, because benchRun is cleared
        // just below.
        int? benchCode = benchRun.HasValue && code >= 60 && code <= 63 ? code : null;
        if (benchRun is { } bench)
        {
            benchRun = null;
            BenchFinished(bench.game, bench.startUtc, code, stopping);
        }
        try { runLog?.Dispose(); }
        catch { }
        runLog = null;
        lock (gate)
        {
            // The run and the lease are released in one lock, so GameBusy turns false only when
            // both are gone.
            run?.Dispose();
            run = null;
            gameLease?.Dispose();
            gameLease = null;
        }
        // After the launcher has closed, only the cleanup above runs, and no crash text is
        // returned.
        if (closed) return null;
        AppendLog($"\n— the game exited (code {code}) —\n");
        var exit = w.ExitStatus(code, stopping, out bool crashed);
        Status(exit?.text, exit?.tone ?? "muted");
        // For a benchmark exit code, the benchmark's own text replaces the exit status, and the
        // run does not count as a crash.
        if (benchCode is int failed)
        {
            crashed = false;
            Status(Benchmarks.ExitText(failed), "error");
        }
        prepText = null;
        lock (gate)
        {
            // The store is read again and any controls the game changed are taken into the
            // launcher's settings; input.ini is rewritten only when something was imported.
            ls.ReadStore();
            if (Controls.ImportGameControls(paths, ls.S).Count > 0)
            {
                ls.SaveQuiet();
                try { Controls.WriteInputIni(paths, ls.S); }
                catch { }
            }
        }
        watch = null;
        SavesWhileRunning(false);
        SendState();
        if (crashed) Send(new JsonObject { ["t"] = "crashed", ["text"] = statusText });
        // A rollback is offered only for a crash that came before the game was entered and outside
        // a preparation run.
        if (crashed && !w.Entered && !w.Preparing) OfferRollback();
        // A preparation run, finished or not, goes on to NextPreparation, which starts the next
        // queued game or clears the queue.
        if (w.Preparing) NextPreparation(code, stopping);
        string? crash = crashed ? statusText : null;
        statusText = null;
        statusKind = null;
        return crash;
    }

    void AppendLog(string text) =>
        Send(new JsonObject { ["t"] = "log", ["text"] = Privacy.Clean(text), ["max"] = MaxLogLines });

    string BenchUserDir()
    {
        lock (gate)
        {
            string usr = GameFiles.Str(ls.S, "user_dir").Trim();
            return usr.Length > 0 ? usr : paths.UserDir;
        }
    }

    void BenchFinished(string game, DateTime startUtc, int code, bool stopped)
    {
        // Results are looked for only after a clean exit, as reports for that game number written
        // since the run started.
        BenchRun? result = code == 0 ? Benchmarks.Since(BenchUserDir(), Saves.GameNumber(game), startUtc) : null;
        if (result != null)
        {
            SendBenchHistory(result);
            return;
        }
        var failed = new JsonObject
        {
            ["t"] = "bench",
            ["failed"] = true,
            ["code"] = code,
            ["game"] = game,
            ["text"] = stopped ? "The benchmark was stopped: nothing was measured."
                : code == 0 ? "The game ended without writing benchmark results."
                : Benchmarks.ExitText(code),
        };
        // Code 60 offers a preparation and codes 62 and 63 offer the quick check, but only when
        // the player did not stop the run.
        if (code == 60 && !stopped) failed["offer"] = "prepare";
        else if (code is 62 or 63 && !stopped) failed["offer"] = "quick";
        Send(failed);
        SendBenchHistory(null);
    }

    void SendBenchHistory(BenchRun? latest)
    {
        // The history lists the first eight runs in the order Benchmarks.Runs gives; a latest run
        // also brings the run before it, for comparison.
        List<BenchRun> runs = Benchmarks.Runs(BenchUserDir());
        var history = new JsonObject
        {
            ["t"] = "benchHistory",
            ["history"] = new JsonArray(runs.Take(8).Select(r => (JsonNode?)Benchmarks.Summary(r)).ToArray()),
        };
        if (latest != null)
        {
            history["latest"] = Benchmarks.Summary(latest);
            if (Benchmarks.Previous(runs, latest) is { } previous)
                history["previous"] = Benchmarks.Summary(previous);
        }
        Send(history);
    }
}
