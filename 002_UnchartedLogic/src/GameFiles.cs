// SKELETON: replaced by the [game files] helper.
using System.Text.Json.Nodes;
namespace Uncharted.Logic;
public sealed record GameInfo(string Id, string Version, string Title);
public static class GameFiles
{
    public static string IndexDir { get; set; } = "";
    /// <summary>A setting as text: "" when missing or null, a string as it is, else the value's JSON text.</summary>
    public static string Str(JsonObject s, string key) =>
        s[key] is not { } v ? "" : v is JsonValue j && j.TryGetValue<string>(out var text) ? text : v.ToJsonString();
    public static string GameFolder(JsonObject s, string key) => throw new NotImplementedException();
    public static bool Available(JsonObject s, string key) => throw new NotImplementedException();
    public static GameInfo? Info(string folder) => throw new NotImplementedException();
    public static string? Executable(JsonObject s, string key) => throw new NotImplementedException();
    public static string ExecutableHash(string path) => throw new NotImplementedException();
    public static string? GameCode(JsonObject s, string key) => throw new NotImplementedException();
    public static string? ShaderLocations(string ship, JsonObject s, string key) => throw new NotImplementedException();
    public static bool KnownCodeWithoutIndex(JsonObject s, string key) => throw new NotImplementedException();
    public static bool NeedsIndexScan(JsonObject s, string key) => throw new NotImplementedException();
    public static string UnsupportedVersion(JsonObject s, string key) => throw new NotImplementedException();
    public static bool IsTitleId(string text) => throw new NotImplementedException();
}
