/*
 * Loads JSON resources embedded in the assembly on first use and keeps them in static fields, so
 * later reads reuse the same objects; Games is parsed once from the launcher table's games array.
 */
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace Uncharted.Logic;

/// <summary>Data every tool reads: options.json and the launcher tables embedded in Logic.</summary>
public static class Tables
{
    static JsonObject? options;
    static JsonObject? launcher;
    static List<(string Key, string Title, string Dir, string Exe)>? games;

    public static JsonObject OptionsJson => options ??= Read("options.json");
    public static JsonObject Launcher => launcher ??= Read("launcher_tables.json");

    static JsonObject Read(string name)
    {
        // A missing resource throws instead of returning null.
        using var stream = typeof(Tables).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException(name + " is not in the build");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return (JsonObject)JsonNode.Parse(reader.ReadToEnd())!;
    }

    /// <summary>options.json as raw text.</summary>
    public static string OptionsText()
    {
        // Reads the resource afresh on every call rather than from the cached object.
        using var stream = typeof(Tables).Assembly.GetManifestResourceStream("options.json")!;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    public static readonly string[] GameKeys = ["u1", "u2", "u3"];

    /// <summary>
    /// Each games entry is an array whose first four elements are key, title, directory and
    /// executable.
    /// </summary>
    public static IReadOnlyList<(string Key, string Title, string Dir, string Exe)> Games =>
        games ??= [.. Launcher["games"]!.AsArray().Select(g => ((string)g![0]!, (string)g[1]!, (string)g[2]!, (string)g[3]!))];

    /// <summary>
    /// An unknown key yields the default tuple, whose null Title makes the key itself the result;
    /// GameExe instead throws through First.
    /// </summary>
    public static string GameTitle(string key) => Games.FirstOrDefault(g => g.Key == key).Title ?? key;
    public static string GameExe(string key) => Games.First(g => g.Key == key).Exe;

    /// <summary>Flat array of strings, e.g. stub_executables.</summary>
    public static List<string> Strings(string name) =>
        [.. Launcher[name]!.AsArray().Select(static n => (string)n!)];

    /// <summary>Array of arrays of strings, e.g. emulator_share.</summary>
    public static List<List<string>> Rows(string name) =>
        [.. Launcher[name]!.AsArray().Select(r => r!.AsArray().Select(n => n?.ToString() ?? "").ToList())];
}
