using System.Text.Json;
using System.Text.Json.Nodes;

namespace Uncharted.Logic;

/// <summary>The languages of the game copy chosen (<c>game_languages.py</c>).</summary>
public static class Languages
{
    /// <summary>The executables looked for, in that order.</summary>
    private static readonly string[] Executables =
        ["big3-ps4_Shipping.elf", "big2-ps4_Shipping.elf", "eboot.bin"];

    /// <summary>The folder's state as <c>"&lt;folder&gt;|&lt;name&gt;:&lt;size&gt;:&lt;mtime&gt;|..."</c>; empty for an empty or
    /// missing folder.</summary>
    public static string Stamp(string folder)
    {
        // An empty or missing folder gives no stamp at all, not a stamp of dashes.
        if (folder.Length == 0 || !Directory.Exists(folder)) return "";
        // Lowercased full path, so one folder named two ways yields one stamp.
        var parts = new List<string> { Path.GetFullPath(folder).ToLowerInvariant() };
        var exe = Executables.Select(n => Path.Combine(folder, n)).FirstOrDefault(File.Exists);
        foreach (var p in new[] { exe, Path.Combine(folder, "sce_sys", "param.sfo") })
        {
            // A missing file still takes its slot as "-", so the stamp always has three fields.
            if (p is null || !File.Exists(p)) { parts.Add("-"); continue; }
            var info = new FileInfo(p);
            // Size and UTC write time, so a replaced or edited file changes the stamp.
            parts.Add($"{info.Name}:{info.Length}:{info.LastWriteTimeUtc.Ticks}");
        }
        return string.Join("|", parts);
    }

    /// <summary>The choices in the reader's JSON (the <c>--json</c> shape), in order and deduplicated by value; null on a
    /// malformed shape (Python <c>parse_reader_json</c>).</summary>
    public static List<Choice>? Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root || root["rows"] is not JsonArray rows) return null;
            var picks = new List<Choice>();
            foreach (var row in rows)
            {
                // One malformed row, or one bad id below, rejects the whole answer.
                if (row is not JsonObject o || o["system"] is not JsonArray ids) return null;
                // A missing or non-boolean "speech" counts as false.
                var speech = o["speech"] is JsonValue sv && sv.TryGetValue<bool>(out var s) && s;
                foreach (var item in ids)
                {
                    if (item is not JsonValue iv || !iv.TryGetValue<int>(out var n) || n is < 0 or > 63) return null;
                    // The first row naming an id wins, speech flag included: [1] without speech,
                    // then [1] with it, gives one Choice("1", false).
                    if (!picks.Any(c => c.Value == n.ToString())) picks.Add(new Choice(n.ToString(), speech));
                }
            }
            // An empty list counts as no answer.
            return picks.Count > 0 ? picks : null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>Reads the copy's languages by running the reader in the launcher's own interpreter (Python <c>read_game_langs</c>);
    /// null when the reader is absent or fails, and the full list is shown.</summary>
    public static List<Choice>? Read(Paths p, string folder, Action<string> log, string? scriptOverride = null)
    {
        var script = scriptOverride ?? Path.Combine(p.PortDir, "scripts", "game_languages.py");
        if (!File.Exists(script))
        {
            log("languages of the game copy: scripts/game_languages.py is not there (the full list is shown)");
            return null;
        }

        string file, args;
        var tail = $"{WinProcess.Quote(folder)} --json";
        if (p.Frozen)
        {
            file = p.FrozenLauncher;
            args = $"--script {WinProcess.Quote(script)} {tail}";
        }
        else
        {
            var py = p.GetEnv("UNCHARTED_PYTHON");
            // An empty UNCHARTED_PYTHON counts as unset.
            file = py is { Length: > 0 } ? py : "python";
            args = $"{WinProcess.Quote(script)} {tail}";
        }
        // UTF-8 request; read as UTF-8 regardless of the console code page
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The child inherits the whole environment; the two Python variables below override
        // inherited values.
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            env[(string)entry.Key] = (string?)entry.Value ?? "";
        env["PYTHONUNBUFFERED"] = "1";
        env["PYTHONUTF8"] = "1";
        try
        {
            using var proc = WinProcess.Start(file, args, p.PortDir, env);
            // Output is drained on a task so the 60 s limit can be put on it.
            var reading = Task.Run(() =>
            {
                using var r = new StreamReader(proc.Output);
                return r.ReadToEnd();
            });
            if (!reading.Wait(TimeSpan.FromSeconds(60)))
            {
                proc.Terminate();
                log("languages of the game copy: the reader did not finish in 60 s (the full list is shown)");
                return null;
            }
            // Checked only after output ended; a non-zero code discards even well-formed JSON.
            var code = proc.WaitForExit();
            var picks = code == 0 ? Parse(reading.Result) : null;
            if (picks is null) log($"languages of the game copy: the reader gave no list (code {code}; the full list is shown)");
            return picks;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or AggregateException)
        {
            // AggregateException is the reading task's failure, rethrown by Wait or Result.
            log("languages of the game copy: " + e.Message + " (the full list is shown)");
            return null;
        }
    }

    /// <param name="Value">The code written into the game config after <c>PARAM.AP=</c>.</param>
    /// <param name="Voices">Whether the game offers this language as the spoken one.</param>
    public record Choice(string Value, bool Voices);
}
