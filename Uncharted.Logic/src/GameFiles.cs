using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
namespace Uncharted.Logic;

/// A copy of a game as its param.sfo names it.
public sealed record GameInfo(string Id, string Version, string Title);

/// What the chosen game folders hold, and whether the port knows where this copy's shaders are.
public static class GameFiles
{
    /// The port's shaders folder (Paths sets it): game_codes.json and the shader indexes.
    public static string IndexDir { get; set; } = "";
    /// <summary>A setting as text: "" when missing or null, a string as it is, else the value's JSON text.</summary>
    public static string Str(JsonObject s, string key) =>
        s[key] is not { } v ? "" : v is JsonValue j && j.TryGetValue<string>(out var text) ? text : v.ToJsonString();

    /// The game's own folder setting, else the shared one; a folder chosen by its eboot.bin is
    /// the file's folder. "" when none is set.
    public static string GameFolder(JsonObject s, string key)
    {
        string dir = Str(s, "game_dir_" + key).Trim();
        if (dir.Length == 0) dir = Str(s, "game_dir").Trim();
        return File.Exists(dir) ? Path.GetDirectoryName(dir)! : dir;
    }

    /// The folder holds the game's executable and its data folder.
    public static bool Available(JsonObject s, string key) =>
        Executable(s, key) != null && Directory.Exists(Path.Combine(GameFolder(s, key), Tables.Games.First(g => g.Key == key).Dir));

    /// TITLE_ID, APP_VER and TITLE from sce_sys/param.sfo (little-endian: key and data tables,
    /// then 16-byte entries from 20); null without a readable one.
    public static GameInfo? Info(string folder)
    {
        if (folder.Length == 0) return null;
        try
        {
            byte[] d = File.ReadAllBytes(Path.Combine(folder, "sce_sys", "param.sfo"));
            if (BitConverter.ToUInt32(d, 0) != 0x46535000) return null;   // "\0PSF"
            int keys = BitConverter.ToInt32(d, 8), data = BitConverter.ToInt32(d, 12);
            var values = new Dictionary<string, string>();
            for (int i = 0, e = 20; i < BitConverter.ToInt32(d, 16); i++, e += 16)
            {
                int k = keys + BitConverter.ToUInt16(d, e);
                // Text is NUL-terminated within its length.
                values[Encoding.ASCII.GetString(d, k, Array.IndexOf(d, (byte)0, k) - k)] =
                    Encoding.UTF8.GetString(d, data + BitConverter.ToInt32(d, e + 12), BitConverter.ToInt32(d, e + 4)).TrimEnd('\0');
            }
            string V(string key) => values.GetValueOrDefault(key, "");
            return new(V("TITLE_ID"), V("APP_VER"), V("TITLE"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// The game's executable in its folder, null when it is not there.
    public static string? Executable(JsonObject s, string key)
    {
        string dir = GameFolder(s, key);
        string? exe = dir.Length > 0 && Tables.Games.FirstOrDefault(g => g.Key == key).Exe is { } name ? Path.Combine(dir, name) : null;
        return File.Exists(exe) ? exe : null;
    }

    static readonly ConcurrentDictionary<(string, DateTime, long), string> hashes = new();

    /// SHA-1 in lower-case hex. Each state the page gets asks for it, so it is kept while the
    /// file stays the same.
    public static string ExecutableHash(string path)
    {
        var file = new FileInfo(path);
        return hashes.GetOrAdd((file.FullName, file.LastWriteTimeUtc, file.Length), _ =>
        {
            using var stream = file.OpenRead();
            return Convert.ToHexStringLower(SHA1.HashData(stream));
        });
    }

    /// The port's code for this executable (game_codes.json: {sha1: code}); "" when it lists
    /// none, null without an executable.
    public static string? GameCode(JsonObject s, string key)
    {
        if (Executable(s, key) is not { } exe) return null;
        try
        {
            var codes = JsonNode.Parse(File.ReadAllText(Path.Combine(IndexDir, "game_codes.json")));
            return (string?)codes?[ExecutableHash(exe)] ?? "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return ""; }
    }

    /// The shader index for this copy where it exists: the shipped one beside the ship list for
    /// a known code, else the one a first preparation's scan writes under the executable's hash.
    public static string? ShaderLocations(string ship, JsonObject s, string key)
    {
        if (GameCode(s, key) is not { } code) return null;
        string known = Path.Combine(Path.GetDirectoryName(ship)!, $"{key}_{code}_locations.txt");
        string scanned = Path.Combine(IndexDir, $"{key}_{ExecutableHash(Executable(s, key)!)}_locations.txt");
        return code.Length > 0 && File.Exists(known) ? known : File.Exists(scanned) ? scanned : null;
    }

    // The ship list sits in IndexDir too (Shaders.List).
    static bool HasIndex(JsonObject s, string key) =>
        ShaderLocations(Path.Combine(IndexDir, key + "_variants.txt"), s, key) != null;

    public static bool KnownCodeWithoutIndex(JsonObject s, string key) =>
        GameCode(s, key) is { Length: > 0 } && !HasIndex(s, key);

    /// The player asked (Advanced) to have a known copy's game files scanned for the index.
    public static bool NeedsIndexScan(JsonObject s, string key) =>
        KnownCodeWithoutIndex(s, key) && Str(s, "prep_unknown_versions") is "1" or "True" or "true";

    /// The game's version when shader preparation is off for it; "" when the game is missing,
    /// has an index or gets one scanned.
    public static string UnsupportedVersion(JsonObject s, string key) =>
        Executable(s, key) == null || HasIndex(s, key) || NeedsIndexScan(s, key) ? "" : Info(GameFolder(s, key))?.Version ?? "";

    /// Four capital letters and five digits (CUSA12345): the folders under savedata/1.
    public static bool IsTitleId(string text) =>
        text.Length == 9 && text[..4].All(char.IsAsciiLetterUpper) && text[4..].All(char.IsAsciiDigit);
}
