using System.Text;

namespace Uncharted.Logic;

/// Environment and log preparation for a launch: one implementation for every frontend.
public static class GameEnv
{
    /// The environment for one launch: the base environment defaults to the current
    /// process environment (worker processes pass an inherited set), the user's
    /// controls are imported and written to the input config, and the game folders,
    /// shader lists and extra variables from the settings are added.
    public static Dictionary<string, string> Build(Paths p, System.Text.Json.Nodes.JsonObject s,
        string start = null, int vramMib = 0, IDictionary<string, string> baseEnv = null)
    {
        // Keys compare case-insensitively, so a later setting replaces a variable whatever its
        // case.
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (baseEnv is not null)
        {
            foreach (var (k, v) in baseEnv)
            {
                env[k] = v;
            }
        }
        else
        {
            foreach (System.Collections.DictionaryEntry de in Environment.GetEnvironmentVariables())
            {
                // A null value becomes an empty string.
                env[(string)de.Key] = (string)de.Value ?? "";
            }
        }
        // A controls file that cannot be read or written does not stop the launch; BB_INPUT_CONFIG
        // then keeps its base value, if any.
        try
        {
            Controls.ImportGameControls(p, s);
            env["BB_INPUT_CONFIG"] = Controls.WriteInputIni(p, s);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        start ??= GameFiles.Str(s, "start");
        string dir = GameFiles.Str(s, "game_dir");
        // An explicit game_dir wins over the folder derived from start.
        env["BB_GAME_DIR"] = dir.Length > 0 ? dir : GameFiles.GameFolder(s, start);
        foreach (string g in Tables.GameKeys)
        {
            // Only games whose folder the user set get their own variable.
            if (GameFiles.Str(s, "game_dir_" + g).Trim().Length > 0)
            {
                env["BB_GAME_DIR_" + g.ToUpperInvariant()] = GameFiles.GameFolder(s, g);
            }
        }
        env["BB_EXE"] = start;
        // Starting the first game directly skips the collection menu.
        if (start == "u1")
        {
            env["BB_SKIP_COLLECTION_MENU"] = "1";
        }
        string user = GameFiles.Str(s, "user_dir");
        if (user.Length > 0)
        {
            env["BB_USER_DIR"] = user;
        }
        if (vramMib != 0)
        {
            env["BB_GPU_VRAM_MIB"] = vramMib.ToString();
        }
        // The shader lists shipped for this game, unless its version is unsupported.
        (string Ship, string Keys)? pipelines = Shaders.List(p, start);
        if (pipelines is not null)
        {
            // Any unsupported-version text drops every shader variable below; BB_VARIANT_SHIP is
            // set regardless of whether its file exists, the others only when theirs does.
            string unsupported = GameFiles.UnsupportedVersion(s, start);
            if (unsupported.Length == 0)
            {
                env["BB_VARIANT_SHIP"] = pipelines.Value.Ship;
                if (File.Exists(pipelines.Value.Keys))
                {
                    env["BB_KEY_LIST"] = pipelines.Value.Keys;
                }
                string locations = GameFiles.ShaderLocations(pipelines.Value.Ship, s, start);
                if (locations is not null && File.Exists(locations))
                {
                    env["BB_SHADER_LOCATIONS"] = locations;
                }
                string tilePipelines = Path.Combine(p.ShadersDir, "tiling_pipelines_" + start + ".txt");
                if (File.Exists(tilePipelines))
                {
                    env["BB_TILING_LIST"] = tilePipelines;
                }
                string computeKeys = Path.Combine(p.ShadersDir, start + "_compute_keys.txt");
                if (File.Exists(computeKeys))
                {
                    env["BB_COMPUTE_LIST"] = computeKeys;
                }
            }
        }
        // extra_env comes after the computed variables, so its entries replace them; entries
        // without '=' are ignored, and a value may contain '=' because only the first one splits.
        foreach (string kv in Py.Split(GameFiles.Str(s, "extra_env")))
        {
            int i = kv.IndexOf('=');
            if (i >= 0)
            {
                env[kv.Substring(0, i)] = kv.Substring(i + 1);
            }
        }
        // Set last, so extra_env cannot change these three.
        env["PYTHONUNBUFFERED"] = "1";
        env["PYTHONIOENCODING"] = "utf-8";
        env["PYTHONUTF8"] = "1";
        return env;
    }

    /// First line of last_run.log: version, folders, and what the game directory holds.
    public static string LogHeader(Paths p, System.Text.Json.Nodes.JsonObject s, string version, string start = null)
    {
        string commit = "";
        try
        {
            // A missing or unreadable commit.txt leaves only the version in the name.
            commit = File.ReadAllText(Path.Combine(p.PortDir, "commit.txt")).Trim();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        string name = commit.Length > 0 ? version + " (" + commit + ")" : version;
        string user = GameFiles.Str(s, "user_dir");
        string saves = user.Length > 0 ? PyPath(user) : p.UserDir;
        start ??= GameFiles.Str(s, "start");
        GameInfo info = start.Length > 0 ? GameFiles.Info(GameFiles.GameFolder(s, start)) : null;
        string gameLine = "Game: folder not found";
        if (info is not null)
        {
            string code = GameFiles.GameCode(s, start);
            string shader = Shaders.List(p, start) is { } list ? GameFiles.ShaderLocations(list.Ship, s, start) : null;
            gameLine = "Game: " + info.Id + " version " + info.Version;
            // An empty code means unknown and shows the executable and its hash; null adds
            // nothing.
            if (code == "")
            {
                string exe = GameFiles.Executable(s, start);
                gameLine += " (game code unknown, executable " + (exe is not null ? Path.GetFileName(exe) : "?")
                    + " sha1 " + (exe is not null ? GameFiles.ExecutableHash(exe) : "?") + ")";
            }
            else if (code is { Length: > 0 })
            {
                gameLine += " (game code " + code + ")";
            }
            gameLine += shader is not null ? "; shader locations " + Path.GetFileName(shader)
                : GameFiles.NeedsIndexScan(s, start) ? "; no shipped shader index: the game files are scanned once (Advanced override)"
                : "; shader preparation off: no index for it";
        }
        string cache = Shaders.CacheDir(p, s);
        return Privacy.Clean($"Port: Uncharted {name} in {p.PortDir}, starting {start}\nFolders: saves {saves}, shader cache {cache}\n{gameLine}\n");
    }

    /// A folder or file path the way Python would spell it on this platform:
    /// trailing slashes out; backslashes, doubles, and /./ segments folded on Windows.
    public static string PyPath(string text)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Only trailing slashes go: "/home/x//" becomes "/home/x", while "/" stays.
            return text.Length <= 1 ? text : text.TrimEnd('/');
        }
        string p = text.Replace('/', '\\');
        string drive = "";
        // A UNC prefix is kept as it is.
        if (p.StartsWith(@"\\"))
        {
            drive = @"\\";
            p = p[2..];
        }
        else if (p.Length >= 2 && p[1] == ':')
        {
            // "C:/a/./b//" becomes "C:\a\b"; "C:" without a slash stays drive-relative.
            drive = p[..2];
            p = p[2..];
            if (p.StartsWith('\\'))
            {
                drive += @"\";
                p = p.TrimStart('\\');
            }
        }
        else if (p.StartsWith('\\'))
        {
            drive = @"\";
            p = p.TrimStart('\\');
        }
        var parts = p.Split('\\', StringSplitOptions.RemoveEmptyEntries).Where(x => x != ".");
        string joined = drive + string.Join('\\', parts);
        // An empty result becomes ".".
        return joined.Length == 0 ? "." : joined;
    }

    /// The log directory and its last_run.log, or null for the log when there is none yet.
    public static (string Dir, string Log) LogLocation(Paths p, System.Text.Json.Nodes.JsonObject s)
    {
        string user = GameFiles.Str(s, "user_dir");
        string dir = user.Length > 0 ? PyPath(user) : p.UserDir;
        string log = Path.Combine(dir, "last_run.log");
        return (dir, File.Exists(log) ? log : null);
    }

    /// Opens last_run.log for a new run: older logs rotate to last_run.1.log and up,
    /// keeping keep - 1 of them. A log that cannot be moved (a reader may still hold
    /// it) is appended to instead, and the new run marks where it starts.
    public static StreamWriter OpenRunLog(string dir, int keep = 5)
    {
        Directory.CreateDirectory(dir);
        // Moves start from the oldest so each one targets a name already moved away; with keep 5:
        // .3 to .4, .2 to .3, .1 to .2, then the log to .1. keep 1 or less skips rotation.
        for (int slot = keep - 1; slot > 0; slot--)
        {
            string src = Path.Combine(dir, slot > 1 ? $"last_run.{slot - 1}.log" : "last_run.log");
            try
            {
                if (File.Exists(src))
                {
                    File.Move(src, Path.Combine(dir, $"last_run.{slot}.log"), overwrite: true);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        string current = Path.Combine(dir, "last_run.log");
        // The log still existing here means its move failed, so this run appends.
        bool continuing = File.Exists(current);
        // The sharing flags let readers open, write or move the file while the run writes; no BOM
        // is written.
        var writer = new StreamWriter(new FileStream(current, continuing ? FileMode.Append : FileMode.Create, FileAccess.Write,
            FileShare.Read | FileShare.Write | FileShare.Delete),
            new UTF8Encoding(false)) { AutoFlush = true, NewLine = Environment.NewLine };
        if (continuing)
        {
            WriteLogText(writer, "\n---- the previous log could not be moved to last_run.1.log: a new run starts here ----\n");
        }
        return writer;
    }

    /// <summary>
    /// CRLF is folded to LF first so it is not doubled when LF becomes the platform newline.
    /// </summary>
    public static void WriteLogText(TextWriter w, string text) =>
        w.Write(Privacy.Clean(text).Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
}
