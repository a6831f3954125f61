using System.Text.Json.Nodes;
namespace Uncharted.Logic;

/// The port's shader lists and the player's shader cache.
public static class Shaders
{
    /// Ship is the list a preparation builds (passed whether it exists yet or not), Keys the one
    /// the port ships; null when the port ships none for this game.
    public static (string Ship, string Keys)? List(Paths p, string key)
    {
        string keys = Path.Combine(p.ShadersDir, key + "_keys.txt");
        return File.Exists(keys) ? (Path.Combine(p.ShadersDir, key + "_variants.txt"), keys) : null;
    }

    /// Where the game keeps its cache, also for GameEnv.LogHeader: an extra_env
    /// BB_GPU_CACHE_DIR in any case, as GameEnv.Build takes it (the last one), else the launcher's
    /// own, else cache in the port's user folder; user_dir moves the saves, not the cache.
    internal static string CacheDir(Paths p, JsonObject s)
    {
        const string name = "BB_GPU_CACHE_DIR=";
        string? extra = Py.Split(GameFiles.Str(s, "extra_env")).LastOrDefault(kv => kv.StartsWith(name, StringComparison.OrdinalIgnoreCase))?[name.Length..];
        return extra ?? (p.GetEnv("BB_GPU_CACHE_DIR") is { Length: > 0 } env ? env : Path.Combine(p.UserDir, "cache"));
    }

    // The game writes this marker when a preparation ends well.
    static string Marker(Paths p, JsonObject s, string key) => Path.Combine(CacheDir(p, s), key + ".prepared");

    /// Null when the game has no shader list.
    public static bool? Prepared(Paths p, JsonObject s, string key) =>
        List(p, key) == null ? null : File.Exists(Marker(p, s, key));

    public static void ForgetPreparation(Paths p, JsonObject s, string key)
    {
        string marker = Marker(p, s, key);
        if (File.Exists(marker)) File.Delete(marker);
    }

    /// The cache is renamed aside first, so it is gone at once even when deleting its files
    /// fails; a failed rename throws.
    public static void ClearCache(Paths p)
    {
        // Without a trailing separator, so the folder moves beside itself, not into itself.
        string cache = Path.TrimEndingDirectorySeparator(CacheDir(p, new()));
        if (Directory.Exists(cache)) Directory.Move(cache, $"{cache}.cleared-{DateTime.UtcNow.Ticks}");
        DeleteClearedCaches(p);
    }

    /// Removes what earlier clearings left beside the cache; what cannot go stays for next time.
    public static void DeleteClearedCaches(Paths p)
    {
        string cache = Path.TrimEndingDirectorySeparator(CacheDir(p, new()));
        try
        {
            foreach (var dir in Directory.GetDirectories(Path.GetDirectoryName(cache)!, Path.GetFileName(cache) + ".cleared-*"))
                try { Directory.Delete(dir, true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
