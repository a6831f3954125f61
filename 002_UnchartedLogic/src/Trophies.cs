namespace Uncharted.Logic;

#nullable enable

/// <summary>One trophy definition from a title's trophy catalogue.</summary>
public sealed record Trophy(int Id, string Grade, bool Hidden, string Name, string Detail)
{
}

/// <summary>A title's trophy catalogue.</summary>
public sealed record TrophySet(string NpCommId, string Title, string Detail, List<Trophy> Trophies, string Folder);

// SKELETON: replaced by the [game files] helper.
public static class Trophies
{
    public static string CacheFolder(Paths p, string key) => throw new NotImplementedException();
    public static TrophySet? Load(Paths p, System.Text.Json.Nodes.JsonObject s, string key) => throw new NotImplementedException();
    public static Dictionary<int, long> Unlocks(string userDir, string npCommId) => throw new NotImplementedException();
}
