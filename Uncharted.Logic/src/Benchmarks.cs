namespace Uncharted.Logic;

using System.Text;
using System.Text.Json.Nodes;

/// <summary>One benchmark report found in the game's own User dir. The JSON is kept whole, so summarizing never loses what was measured.</summary>
public sealed record BenchRun(string File, JsonObject Json)
{
    /// <summary>
    /// A missing field reads as an empty string, so two reports that both lack a scene match each
    /// other in Previous.
    /// </summary>
    public string Scene => (string?)Json["scene"] ?? "";
    public string Task => (string?)Json["task_id"] ?? "";
    public string SettingsKey => (string?)Json["settings_key"] ?? "";
    public string Time => (string?)Json["time"] ?? "";
    /// <summary>
    /// Only the exact text "done" counts. Previous uses only such reports as baselines.
    /// </summary>
    public bool Done => (string?)Json["result"] == "done";
}

public static class Benchmarks
{
    public static string? SceneName(string game) => game switch
    {
        "u1" => "Uncharted 1: the jungle (chapter 2)",
        "u2" => "Uncharted 2: the museum (chapter 2)",
        "u3" => "Uncharted 3: the market (chapter 2)",
        _    => null,
    };

    /// <summary>
    /// Keyed by binary path. A rebuilt binary gets a new write time, so it is scanned again. The
    /// cache is shared between callers, so every access takes the lock.
    /// </summary>
    static readonly Dictionary<string, (DateTime Time, bool Supports)> supportCache = new();

    /// <summary>Does the installed port carry the benchmark runner? UNCHARTED_BENCHMARK, when set, decides in both directions;
    /// otherwise the port's binaries are searched for the runner's marker, cached per file and write time.</summary>
    public static bool Supported(Paths p)
    {
        var knob = p.GetEnv("UNCHARTED_BENCHMARK");
        // Any non-empty value other than "1" forces false without touching the binaries.
        if (knob is { Length: > 0 }) return knob == "1";
        var bin = Path.Combine(p.PortDir, "bin");
        if (!Directory.Exists(bin)) return false;
        var marker = Encoding.ASCII.GetBytes("BB_BENCHMARK");
        foreach (var f in Directory.EnumerateFiles(bin).Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
        {
            var t = File.GetLastWriteTimeUtc(f);
            // The lock covers only the lookup. Large binaries are read outside it, so other
            // callers are not blocked.
            lock (supportCache)
                if (supportCache.TryGetValue(f, out var cached) && cached.Time == t)
                {
                    if (cached.Supports) return true;
                    // A cached miss moves on to the next binary without rereading.
                    continue;
                }
            bool hit;
            // An unreadable file counts as a miss and stays cached until its write time changes.
            try { hit = File.ReadAllBytes(f).AsSpan().IndexOf(marker) >= 0; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { hit = false; }
            lock (supportCache) supportCache[f] = (t, hit);
            if (hit) return true;
        }
        return false;
    }

    /// <summary>The game's own benchmark folder (<paramref name="userDir"/> is the game's User dir); always the same name:
    /// Runs over an unwritten folder is empty, never an error.</summary>
    public static string Folder(string userDir) => Path.Combine(userDir, "benchmarks");

    public static List<BenchRun> Runs(string userDir)
    {
        var dir = Folder(userDir);
        var runs = new List<BenchRun>();
        if (!Directory.Exists(dir)) return runs;
        foreach (var f in Directory.EnumerateFiles(dir, "*.json"))
            try
            {
                // A report whose top level is not a JSON object is dropped.
                if (JsonNode.Parse(File.ReadAllText(f)) is JsonObject o) runs.Add(new BenchRun(f, o));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { /* a torn half-written report is skipped, not an error */ }
        // Newest first by the time text, compared ordinally. The file name breaks ties so the
        // order is stable. Reports without a time sort last.
        return runs.OrderByDescending(r => r.Time, StringComparer.Ordinal).ThenByDescending(r => Path.GetFileName(r.File), StringComparer.Ordinal).ToList();
    }

    /// <summary>The report of the run that started no earlier than <paramref name="startUtc"/> (two seconds of clock slack): older ones
    /// must not be mistaken for it. A report without a game number is taken as this game's. Null when none was written.</summary>
    public static BenchRun? Since(string userDir, int gameNumber, DateTime startUtc) =>
        Runs(userDir).FirstOrDefault(r => File.GetLastWriteTimeUtc(r.File) >= startUtc.AddSeconds(-2) && ((int?)r.Json["game"]?["number"] ?? gameNumber) == gameNumber);

    /// <summary>The comparison baseline for a run: the most recent earlier report for the same scene, task id and settings key, so "did the
    /// settings choice make it faster" is one look. Null when there is no comparable earlier run.</summary>
    public static BenchRun? Previous(List<BenchRun> runs, BenchRun run) =>
        runs.FirstOrDefault(r => r.File != run.File && r.Done && r.Scene == run.Scene && r.Task == run.Task && r.SettingsKey == run.SettingsKey && string.CompareOrdinal(r.Time, run.Time) < 0);

    /// <summary>The UI summary of one report: file, time, result, scene, the loss figures, and the settings that were in force
    /// (render size, upscaler, frame generation, frame limit, HDR).</summary>
    public static JsonObject Summary(BenchRun r)
    {
        var s = r.Json["settings"] as JsonObject;
        string Set(string k) => s?[k]?.ToString() ?? "";
        // Empty parts are dropped so no separator doubles. For example, render "1920x1080",
        // upscaler "fsr", fps_limit "60" gives "1920x1080 · fsr · limit 60". A frame_generation of
        // "off", an fps_limit of "0", and any hdr other than "1" are left out.
        var settings = string.Join(" · ", new[]
        {
            Set("render_size"), Set("upscaler"),
            Set("frame_generation") is { Length: > 0 } fg and not "off" and var fgt ? $"frame generation {fgt}" : "",
            Set("fps_limit") is { Length: > 0 } l and not "0" ? $"limit {l}" : "",
            Set("hdr") == "1" ? "HDR" : "",
        }.Where(x => x.Length > 0));
        // The figures are cloned because a JsonNode can have only one parent, so attaching the
        // report's own nodes would throw. Any non-gameplay frame marks the run not comparable, and
        // a missing count reads as 0.
        return new JsonObject
        {
            ["file"] = Path.GetFileName(r.File),
            ["time"] = r.Time.Replace('T', ' '),
            ["result"] = (string?)r.Json["result"],
            ["scene"] = r.Scene,
            ["sceneName"] = (string?)r.Json["scene_name"] ?? r.Scene,
            ["checkpoint"] = (string?)r.Json["checkpoint"],
            ["avg"] = r.Json["avg_fps"]?.DeepClone(),
            ["low1"] = r.Json["low1_fps"]?.DeepClone(),
            ["low01"] = r.Json["low01_fps"]?.DeepClone(),
            ["worst"] = r.Json["worst_ms"]?.DeepClone(),
            ["over33"] = r.Json["frames_over_33ms"]?.DeepClone(),
            ["settings"] = settings,
            ["notComparable"] = ((int?)r.Json["frames_not_gameplay"] ?? 0) > 0,
            ["compiles"] = (int?)r.Json["shader_compiles"]?["in_play"] ?? 0,
        };
    }

    /// <summary>Why the game ended without a report, or null for a clean exit; an unknown exit code reads as a generic ending.</summary>
    public static string? ExitText(int code) => code switch
    {
        0   => null,
        60  => "The benchmark needs the shaders prepared for this game first: nothing was measured. Prepare them, then run it again.",
        61  => "The benchmark scene was not reached (the game did not get to it in time). Nothing was measured; try again.",
        62  => "This game has no benchmark scene yet.",
        63  => "This version of the game cannot jump to the benchmark scene.",
        _   => $"The game ended before the benchmark finished (code {code}). Nothing was measured.",
    };
}
