using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Linq;

namespace Uncharted.Logic;

/// <summary>
/// The launcher's own settings: the settings file the launcher keeps, kept in step with the game's
/// settings store.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>
    /// The launcher's defaults, which the game's own defaults are laid under.
    /// </summary>
    public static JsonObject AppDefaults =>
        (JsonObject)Tables.Launcher["app_defaults"].DeepClone();

    public readonly Paths P;
    /// <summary>The launcher's settings as they are: the game's settings store entries, <c>portable</c>, and every
    /// launcher key the game's settings store has no place for. Keys are the settings file's own.</summary>
    public JsonObject S;
    private JsonObject Baseline;
    /// <summary>The keys the settings store has shown this launcher, so a change made while the launcher is not
    /// looking is noticed when it looks again.</summary>
    public Dictionary<string, string> StoreSeen;
    /// <summary>What stopped the launcher reading the settings store, or null.</summary>
    public string StoreProblem { get; private init; }
    /// <summary>What the launcher found in its settings file that it could not use, or null if it read the file.</summary>
    public string Unreadable { get; private set; }
    /// <summary>The copy the launcher kept of a settings file it could read but not use, or null if it found none.</summary>
    public string KeptBroken { get; private set; }

    private LauncherSettings(Paths p, JsonObject s)
    {
        P = p;
        S = s;
        StoreSeen = Store.FromLauncher(s);
        Baseline = (JsonObject)s.DeepClone();
    }

    static readonly JsonSerializerOptions Indent2 = new()
    {
        WriteIndented = true,
        IndentSize = 2,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NewLine = "\n",
    };

    // --- the file in its own object model --------------------------------------

    /// <summary>Reads a settings file as a JSON object; a missing file is an empty object, and a file that
    /// stays locked is given up on after <paramref name="tries"/> attempts.</summary>
    public static JsonObject ReadJson(string path, int tries = 10)
    {
        // With the default of 10 tries, a locked file is waited on nine times for 50 ms, about 450
        // ms in all, before giving up.
        for (int attempt = 1; ; attempt++)
        {
            string text;
            try
            {
                text = File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // A missing file reads as a first run, not as a failure.
                return [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= tries)
                {
                    throw new IOException($"{Path.GetFileName(path)} could not be read ({ex.Message})", ex);
                }
                Thread.Sleep(50);
                continue;
            }
            return ParseObject(text);
        }
    }

    public static JsonObject ParseObject(string text)
    {
        using var doc = JsonDocument.Parse(text);
        // A root that is an array or a value is rejected like broken JSON, so LoadJson keeps a
        // copy of it.
        return Copy(doc.RootElement) as JsonObject
            ?? throw new JsonException("not a JSON object");
    }

    static JsonNode? Copy(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => Fill(new JsonObject(), e),
        JsonValueKind.Array => new JsonArray(
            e.EnumerateArray().Select(Copy).ToArray()),
        JsonValueKind.Null => null,
        // Numbers and literals are kept as written.
        _ => JsonNode.Parse(e.GetRawText()),
    };

    static JsonObject Fill(JsonObject o, JsonElement e)
    {
        // With a repeated property name, the later value replaces the earlier one.
        foreach (var prop in e.EnumerateObject()) o[prop.Name] = Copy(prop.Value);
        return o;
    }

    static JsonObject LoadJson(string path, out string? unreadable, out string? kept)
    {
        unreadable = kept = null;
        try
        {
            return ReadJson(path);
        }
        catch (IOException ex)
        {
            // Only a read failure sets unreadable. Broken JSON leaves it null and keeps a copy
            // instead.
            unreadable = ex.Message;
            return [];
        }
        catch (JsonException)
        {
            // Keep what the owner wrote: a later write would otherwise overwrite the only copy.
            var backup = path + $".broken-{DateTime.Now:yyyyMMdd-HHmmss}";
            // The copy is named in KeptBroken only once it exists.
            try { File.Copy(path, backup, overwrite: true); kept = backup; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The settings could not be read and keeping their bytes was refused as well.
            }
            return [];
        }
    }

    // --- loading, as the launcher's own ----------------------------------------

    public static LauncherSettings Load(Paths p)
    {
        var saved = LoadJson(p.ConfigFile, out var unreadable, out var kept);

        // Cloned before the rescale below, so a rescaled sensitivity differs from what the file
        // held and is written back as a change.
        var migrated = (JsonObject)saved.DeepClone();

        // The text a sensitivity of the older scale is carried over with, whatever it was written as.
        string? Rescaled(string key, double factor, double low, double high)
        {
            if (!saved.TryGetPropertyValue(key, out var v) || v is null) return null;
            double? num = Store.Plain(v) switch
            {
                string text => Py.Float(text),
                long i => (double)i,
                double d => d,
                bool bo => bo ? 1 : 0,
                _ => null,
            };
            // For example, 1.5 becomes 1.5 × 2.8 = 4.2, and 5 becomes 14 before the bounds 0.1 and
            // 10 apply.
            return num is null ? null : Py.Fixed(Py.Clamp(low, high, num.Value * factor), 2);
        }

        // A settings file from before the vertical camera setting holds its sensitivities on the older
        // scale; they are carried over to the current one.
        if (saved.Count > 0 && !saved.ContainsKey("mouse_camera_vertical"))
        {
            string? sensitivity = Rescaled("mouse_sensitivity", 2.8, 0.1, 10);
            if (sensitivity is not null) saved["mouse_sensitivity"] = sensitivity;
            string? aimSensitivity = Rescaled("mouse_aim_sensitivity", 0.6, 0.25, 4);
            if (aimSensitivity is not null) saved["mouse_aim_sensitivity"] = aimSensitivity;
            saved["mouse_camera_vertical"] = "2.0";
        }
        if (unreadable is null)
        {
            // Only a settings file that was read (or absent) is carried into the settings store.
            try { Store.Migrate(p.IniPath, saved); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        var defaults = AppDefaults;
        var s = (JsonObject)defaults.DeepClone();
        // Cloned because a JsonNode can belong to only one parent.
        foreach (var (k, v) in saved) s[k] = v?.DeepClone();

        // The settings store carries the settings in game terms; the settings store wins where both have a value.
        string? storeProblem = null;
        try
        {
            foreach (var (k, v) in Store.ToLauncher(Store.Load(p.IniPath), defaults))
                s[k] = v?.DeepClone();
        }
        catch (StoreUnreadableException ex) { storeProblem = ex.Message; }

        // Taken from where the file was found, whatever the file says.
        s["portable"] = p.Portable;
        var ls = new LauncherSettings(p, s) { StoreProblem = storeProblem, Unreadable = unreadable, KeptBroken = kept };
        // A setting that differs from what the file held counts as changed, so writing the file does not
        // take the file's value back over it.
        foreach (var (k, v) in s)
        {
            // A key the file never held counts as unchanged (a default or a store value), unless
            // the migration added it, as with mouse_camera_vertical: then it is missing here but
            // present in saved.
            bool same = migrated.TryGetPropertyValue(k, out var before)
                ? JsonNode.DeepEquals(before, v)
                : !saved.ContainsKey(k);
            // Dropping the key from Baseline makes WriteJson treat it as the launcher's own
            // change, so the value on disk does not replace it.
            if (!same) ls.Baseline.Remove(k);
        }

        // Controls the game changed while the launcher was not running are taken in and written back.
        if (Controls.ImportGameControls(p, s).Count > 0)
        {
            try { ls.WriteJson(); Controls.WriteInputIni(p, s); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Taken again after the import, so WriteStore writes only entries that change after
        // loading.
        ls.StoreSeen = Store.FromLauncher(s);
        return ls;
    }

    /// <summary>The settings file's text: indented by two, with the platform's line endings.</summary>
    public static string Serialize(JsonObject s) =>
        (s.ToJsonString(Indent2) + "\n").Replace("\n", Environment.NewLine);

    /// <summary>Writes the settings file from what is loaded. Unless <paramref name="whole"/> is set, keys another
    /// program wrote into the file meanwhile, and which the launcher has not changed, are taken from the file.</summary>
    void WriteJson(bool whole = false)
    {
        // A key present on one side only also counts as changed.
        bool Changed(string k) =>
            S.TryGetPropertyValue(k, out var now) != Baseline.TryGetPropertyValue(k, out var was)
            || !JsonNode.DeepEquals(now, was);
        if (Unreadable is not null)
        {
            // The settings file could not be read at the start, so what is loaded is not written over it.
            throw new IOException("the launcher's settings file was not read at the start, so it is not written over: " + Unreadable);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(P.ConfigFile)!);
        if (!whole)
        {
            // What the launcher has not changed and the settings store does not hold is carried across
            // from what is in the file now.
            JsonObject onDisk;
            try { onDisk = ReadJson(P.ConfigFile); }
            catch (JsonException) { onDisk = []; }     // rewritten whole below, so what was there is left behind
            // Keys in S but absent on disk are kept, never removed. Store-backed keys and portable
            // always come from what is loaded.
            foreach (var (k, v) in onDisk.ToList())
            {
                if (Changed(k) || Store.ByLauncher.ContainsKey(k) || k == "portable") continue;
                if (!S.TryGetPropertyValue(k, out var now)
                    || !JsonNode.DeepEquals(now, v)) S[k] = v?.DeepClone();
            }
        }
        Store.WriteAtomic(P.ConfigFile, Serialize(S));
        // Later changes are measured against what was just written.
        Baseline = (JsonObject)S.DeepClone();
    }

    public void Save() => Save(false);

    /// <summary>Saves to both places; a place that refuses (a locked file, a write-protected folder) is
    /// skipped rather than reverting the other (or closing the launcher).</summary>
    private void Save(bool whole)
    {
        Exception? failure = null;
        try { WriteJson(whole); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { failure = ex; }
        try { WriteStore(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The store is still written when the file fails. The file's failure is raised afterwards
        // as an IOException, so callers need catch only that.
        if (failure is not null) throw failure as IOException ?? new IOException(failure.Message, failure);
    }

    public void SaveQuiet()
    {
        try { Save(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Writes into the settings store the entries that differ from what it was last seen to hold.</summary>
    public void WriteStore()
    {
        var changed = Store.FromLauncher(S)
            .Where(kv => !StoreSeen.TryGetValue(kv.Key, out var seen) || seen != kv.Value)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        if (changed.Count == 0) return;
        Store.WriteIni(P.IniPath, changed);
        // Marked as seen only after WriteIni returns, so entries from a failed write are tried
        // again on the next save.
        foreach (var (key, value) in changed) StoreSeen[key] = value;
    }

    /// <summary>Takes in settings changed in the settings store while the launcher was not looking, and
    /// returns the names taken in.</summary>
    public List<string> ReadStore()
    {
        JsonObject fromStore;
        try { fromStore = Store.ToLauncher(Store.Load(P.IniPath), AppDefaults); }
        catch (StoreUnreadableException) { return []; }
        var store = Store.FromLauncher(fromStore);
        var picked = new List<string>();
        foreach (var (name, v) in fromStore)
        {
            var option = Store.ByLauncher[name];
            StoreSeen.TryGetValue(option.Key, out var seen);
            store.TryGetValue(option.Key, out var now);
            // Both may be null when the key is in neither, which also counts as unchanged.
            if (seen == now) continue;                    // the launcher's own write, still there
            StoreSeen[option.Key] = now;
            S[name] = v?.DeepClone();
            picked.Add(name);
        }
        return picked;
    }

    // --- what the launcher offers ----------------------------------------------

    /// <summary>Puts the launcher's defaults back, except for the settings listed to be kept.</summary>
    public void Reset()
    {
        // Reset only changes what is loaded; nothing is written until a save. Keys without a
        // default keep their values.
        var keep = Tables.Strings("reset_keep").ToHashSet();
        foreach (var (k, v) in AppDefaults)
            if (!keep.Contains(k)) S[k] = v?.DeepClone();
    }

    /// <summary>Moves the settings file: into the portable place while <paramref name="on"/> is set,
    /// otherwise into the application data folder.</summary>
    public void SetPortable(bool on)
    {
        if (on == P.Portable) return;
        var old = P.ConfigFile;
        // Switched before saving, so Save writes to the new place. Whole, so a stale file already
        // there is not merged in.
        P.ConfigFile = on ? P.PortableFile : P.AppDataConfigFile;
        try
        {
            if (Unreadable is not null)
            {
                // The settings file was not read at the start, so what is loaded is not what is in the file.
                throw new IOException("the launcher's settings file could not be read at the start: " + Unreadable);
            }
            S["portable"] = on;
            Save(whole: true);
            // Deleted only once the settings have been written to their other place.
            if (!on) File.Delete(P.PortableFile);
        }
        catch
        {
            P.ConfigFile = old;
            S["portable"] = !on;
            throw;
        }
    }

    // --- typed access -----------------------------------------------------------

    public string Get(string key) => GameFiles.Str(S, key);

    // A boolean is taken as it is; otherwise the text "1", "True" or "true" counts as on.
    public bool On(string key) =>
        S.TryGetPropertyValue(key, out var v) && Store.Plain(v) is bool b ? b : Get(key) is "1" or "True" or "true";
}
