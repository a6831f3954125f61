using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Uncharted.Logic;

// Reads and writes bbport.ini against the option table, and moves the launcher's own saved values
// into it - the game reads bbport.ini and the launcher keeps its own file, so the two are tied
// together here.
public static class Store
{
    // The file a save writes first, beside the real one.
    public const string TempSuffix = ".launcher.tmp";

    // Which version of the option set, and the ini key that records it.
    public static int StoreVersion => (int)Tables.OptionsJson["store_version"];
    /// <summary>
    /// Both are read from the option table on every access, not cached.
    /// </summary>
    public static string VersionKey => (string)Tables.OptionsJson["version_key"];

    // The preparation lists named in the option table.
    public static List<string> PreparationLists => Tables.OptionsJson["preparation_lists"].AsArray().Select(n => (string)n).ToList();

    // Builds the options from the option table's JSON.
    static List<Option> LoadTable()
    {
        // Every field but "slider" must be present, or the cast on it throws while the table
        // loads.
        var options = new List<Option>();
        foreach (var n in Tables.OptionsJson["options"].AsArray())
        {
            var o = n!.AsObject();
            var sets = new Dictionary<string, Dictionary<string, string>>();
            foreach (var (key, value) in o["sets"]!.AsObject())
            {
                sets[key!] = value!.AsObject().ToDictionary(p => p.Key, p => (string)p.Value!);
            }
            (double, double, double, string)? slider = null;
            // "slider" is optional: missing, or anything other than an array, leaves the option
            // without one.
            if (o["slider"] is JsonArray s)
            {
                // Slider entries are three numbers followed by a text, in that order.
                slider = ((double)s[0]!, (double)s[1]!, (double)s[2]!, (string)s[3]!);
            }
            options.Add(new Option
            {
                Key = (string)o["key"]!, Launcher = (string)o["launcher"]!, Kind = (string)o["kind"]!,
                Default = (string)o["default"]!, Live = (bool)o["live"]!, Page = (string)o["page"]!,
                Section = (string)o["section"]!, Label = (string)o["label"]!, Desc = (string)o["desc"]!,
                Row = (string)o["row"]!, When = (string)o["when"]!,
                Values = o["values"]!.AsArray().Select(v => ((string)v![0]!, (string)v[1]!)).ToList(),
                Slider = slider,
                Env = o["env"]!.AsArray().Select(v => (string)v!).ToList(),
                Games = o["games"]!.AsArray().Select(v => (string)v!).ToList(),
                Sets = sets,
            });
        }
        return options;
    }

    // The options, in the table's order.
    public static readonly List<Option> Options = LoadTable();

    // and by ini key.
    public static readonly Dictionary<string, Option> ByKey = Options.ToDictionary(o => o.Key);

    // and by launcher key.
    public static readonly Dictionary<string, Option> ByLauncher = Options.ToDictionary(o => o.Launcher);

    // A number as it is stored: at most four decimals, without trailing zeros; null when it is no number.
    public static string Number(object? value)
    {
        // A long, as Plain gives for whole numbers, goes through its text, like any other type.
        double? n = value switch
        {
            double d => d,
            int i => i,
            string s => Py.Float(s),
            _ => Py.Float(value?.ToString()),
        };
        if (n is null) return null;
        // Zeros are trimmed before the point, so the point stops them eating into the whole part.
        // With four decimals, 2 becomes "2.0000", then "2.", then "2"; 1.5 becomes "1.5".
        var s2 = Py.Fixed(n.Value, 4).TrimEnd('0').TrimEnd('.');
        return s2.Length > 0 ? s2 : "0";
    }

    // Every option's shipped default - what is used before the user has chosen anything.
    public static Dictionary<string, string> Defaults() => Options.ToDictionary(o => o.Key, o => o.Default);

    // Returns the key=value lines of an ini file as text, without interpreting them. A file that is
    // not there gives none.
    public static Dictionary<string, string> ReadIni(string path)
    {
        var values = new Dictionary<string, string>();
        var text = ReadStoreText(path);
        if (text is null)
        {
            return values;
        }
        foreach (var raw in Py.Lines(text))
        {
            // A line with '=' that starts with '#' is still a comment.
            if (!raw.Contains('=') || raw.TrimStart().StartsWith("#"))
            {
                continue; // a comment, a blank line, or anything else the store doesn't keep
            }
            // The split is at the first '=', so a value may itself contain '='.
            var pos = raw.IndexOf('=');
            // When a key appears twice, the later line wins.
            values[raw[..pos].Trim()] = raw[(pos + 1)..].Trim();
        }
        return values;
    }

    // A file's bytes as UTF-8 text, line endings left as they are.
    public static string ReadText(string path) => new UTF8Encoding(false, false).GetString(File.ReadAllBytes(path));

    // The store's own read: up to the given number of tries, 50 ms apart, while something else holds
    // the file. A file that is not there gives null.
    public static string ReadStoreText(string path, int tries = 10)
    {
        // With the default 10 tries, the wait adds up to at most 450 ms before giving up.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return ReadText(path);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // A missing file or folder is not retried; it just means no store yet.
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // With tries of 1 or less, the first busy error throws.
                if (attempt >= tries)
                {
                    throw new StoreUnreadableException(path, ex);
                }
                Thread.Sleep(50);
            }
        }
    }

    // All of a file or none of it: the text is written to a file beside it first and then moved over
    // it, so a reader never sees a file part way through being written.
    public static void WriteAtomic(string path, string text) => WriteAtomic(path, new UTF8Encoding(false).GetBytes(text));

    // The same for bytes. The folder is made when it is missing, and the move is tried again while
    // something else holds the file.
    public static void WriteAtomic(string path, byte[] data)
    {
        var temp = path + TempSuffix;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        // No sharing while the temporary file is written, so nothing reads it half done.
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(data);
            // Flushing to disk before the move means the replaced file never points at data still
            // in memory.
            stream.Flush(true);
        }
        int attempt = 0;
        while (true)
        {
            try
            {
                // The move overwrites the real file in one step, so a reader sees either the old
                // text or the new.
                File.Move(temp, path, true);
                break;
            }
            catch (Exception ex) when ((ex is UnauthorizedAccessException || ex is IOException) && attempt < 4)
            {
                Thread.Sleep(50);
                attempt++;
            }
        }
    }

    // Writes the listed values into bbport.ini without losing anything else in it - the lines the
    // launcher does not understand, the comments, or the values the game reads but the launcher has
    // no setting for.
    public static void WriteIni(string path, IReadOnlyDictionary<string, string> updates)
    {
        var existing = ReadStoreText(path);
        List<string> lines;
        if (existing is null)
        {
            // A new file starts with one comment line, so the user can tell what it is.
            lines = new List<string>
            {
                "# Uncharted PC settings (the launcher and the in-game menu, Insert or L3+R3)",
            };
        }
        else
        {
            lines = Py.Lines(existing).ToList();
        }

        var output = new List<string>();
        var written = new HashSet<string>();

        foreach (var line in lines)
        {
            string key = line.Contains('=') && !line.TrimStart().StartsWith("#")
                ? line[..line.IndexOf('=')].Trim()
                : null;
            // Only the first line for a key is rewritten; later lines for the same key are
            // dropped, so the file ends with one line per key.
            if (key != null && updates.ContainsKey(key))
            {
                if (written.Add(key))
                {
                    output.Add($"{key}={updates[key]}");
                }
            }
            else
            {
                output.Add(line);
            }
        }

        // Keys the file did not have yet go at the end, in the order of the updates.
        foreach (var (key, value) in updates)
        {
            if (!written.Contains(key))
            {
                output.Add($"{key}={value}");
            }
        }

        // Lines are joined with "\n" and end with one.
        WriteAtomic(path, string.Join("\n", output) + "\n");
    }

    // Loads the settings bbport.ini holds over the table's defaults; a value an option does not
    // accept keeps its default.
    public static Dictionary<string, string> Load(string path)
    {
        var raw = ReadIni(path);
        var values = Defaults();
        foreach (var o in Options)
        {
            if (raw.TryGetValue(o.Key, out var v))
            {
                // Normal returning null means the option refuses the value; keys with no option
                // are never copied.
                var normal = o.Normal(v);
                if (normal != null)
                {
                    values[o.Key] = normal;
                }
            }
        }
        return values;
    }

    // The launcher's saved settings, in the keys bbport.ini uses, with any value the table has no
    // option for left out.
    public static Dictionary<string, string> FromLauncher(JsonObject settings)
    {
        var values = new Dictionary<string, string>();
        foreach (var o in Options)
        {
            if (!settings.TryGetPropertyValue(o.Launcher, out var node))
            {
                continue;
            }
            var v = Plain(node);
            // The two values that went from one kind of setting to another between the releases
            // the launcher still has to read.
            if (o.Key == "hdr")
            {
                // Anything other than "on", "1" or true, such as "off" or false, turns HDR off.
                v = v switch { "on" or "1" => "1", true => "1", _ => "0" };
            }
            else if (o.Key == "perf_display" && v is bool b)
            {
                // A string perf_display passes through to Normal unchanged.
                v = b ? "fps" : "off";
            }
            var normal = o.Normal(v);
            if (normal != null)
            {
                values[o.Key] = normal;
            }
        }
        return values;
    }

    // The game's settings in the launcher's own shape, for the keys the launcher's defaults have;
    // where the launcher's default is true or false, "1" becomes true.
    public static JsonObject ToLauncher(IReadOnlyDictionary<string, string> values, JsonObject launcherDefaults)
    {
        var settings = new JsonObject();
        foreach (var o in Options)
        {
            if (!values.TryGetValue(o.Key, out var v) || !launcherDefaults.ContainsKey(o.Launcher))
            {
                continue; // an option the launcher's file has no key for
            }
            if (o.Key == "hdr")
            {
                settings[o.Launcher] = v == "1" ? "on" : "off";
            }
            else if (o.Key == "perf_display")
            {
                // Both "fps" and "full" give true. Read back through FromLauncher, true becomes
                // "fps", so "full" does not survive the trip.
                settings[o.Launcher] = v != "off";
            }
            else
            {
                settings[o.Launcher] = IsBool(launcherDefaults[o.Launcher]) ? v == "1" : v;
            }
        }
        return settings;
    }

    // Brings the launcher's saved settings into bbport.ini: a store already at this version is left
    // as it was; otherwise the launcher's values are written into it together with the version.
    // Returns whether it wrote.
    public static bool Migrate(string path, JsonObject settings)
    {
        var values = ReadIni(path);
        // A version that is missing or not a whole number counts as older, so the store is
        // migrated.
        if (values.TryGetValue(VersionKey, out var mine)
            && int.TryParse(mine.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && n >= StoreVersion)
        {
            return false;
        }
        var additions = FromLauncher(settings);
        // A store that showed the frame-time graph along with the fps counter gets the full overlay.
        if (additions.TryGetValue("perf_display", out var mode) && mode == "fps"
            && values.TryGetValue("show_fps_graph", out var graph) && graph == "1")
        {
            additions["perf_display"] = "full";
        }
        // The version goes out in the same write as the values, so a failed write leaves the store
        // still marked as old.
        additions[VersionKey] = StoreVersion.ToString();
        WriteIni(path, additions);
        return true;
    }

    // Whether a JSON node is a true or false value.
    public static bool IsBool(JsonNode n)
    {
        if (n is JsonValue v && v.TryGetValue<bool>(out _))
        {
            return true;
        }
        return false;
    }

    // A JSON value as a plain value - a bool, text, a whole number or a number; anything that is not
    // a value comes back as its JSON text.
    public static object Plain(JsonNode n)
    {
        // A null node also lands here and gives null.
        if (n is not JsonValue v)
        {
            return n?.ToJsonString();
        }
        // Order matters: bool and string first, and long before double, so a whole number stays a
        // long rather than becoming a double.
        if (v.TryGetValue<bool>(out var b)) return b;
        if (v.TryGetValue<string>(out var s)) return s;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<double>(out var d)) return d;
        return v.ToString();
    }
}
