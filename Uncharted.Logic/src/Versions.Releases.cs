using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Uncharted.Logic;

public static partial class Versions
{
    /// The download URL of a release's first .zip asset, or null when the release has
    /// no .zip.
    public static string? ReleaseZip(JsonObject release)
    {
        // A release without an "assets" array has nothing to download.
        if (release["assets"] is not JsonArray assets) return null;
        foreach (var a in assets)
        {
            if (a is not JsonObject asset) continue;
            var name = Str(asset["name"]) ?? "";
            // The extension is matched without regard to case. Among several zips the first in the
            // API's order wins.
            if (name.ToLowerInvariant().EndsWith(".zip")) return Str(asset["browser_download_url"]);
        }
        return null;
    }

    /// <summary>
    /// Only JSON strings count. Numbers, objects and missing keys give null and are never converted
    /// to text.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// JSON booleans as Python's truthiness reads them, so a "draft": false loses nothing.
    private static bool Truthy(JsonNode? n)
    {
        // A missing key or a JSON null reads as false, a non-empty string as true, and a number as
        // true unless zero.
        if (n is not JsonValue v) return false;
        return v.TryGetValue<bool>(out var b) ? b
            : v.TryGetValue<string>(out var s) ? s.Length > 0
            : v.TryGetValue<double>(out var d) && d != 0;
    }

    /// The installable releases out of a GitHub answer, newest first: not a draft,
    /// carrying a .zip, not below the lowest switch version, and test builds only when
    /// asked.
    public static List<ReleaseChoice> ReleaseChoices(JsonArray releases,
        bool testBuilds = false, IReadOnlyList<long>? oldest = null, string? fallbackPage = null)
    {
        oldest ??= OldestSwitch;
        fallbackPage ??= (string)Tables.Launcher["releases_page"]!;
        var chosen = new List<ReleaseChoice>();
        foreach (var r in releases)
        {
            if (r is not JsonObject rel) continue;
            var tag = Str(rel["tag_name"]) ?? "";
            var zip = ReleaseZip(rel);
            var pre = Truthy(rel["prerelease"]);
            if (Truthy(rel["draft"]) || zip == null)
                continue;
            // The tag is compared as GitHub gives it, before its leading "v" is cut for the name.
            if (Py.CompareTuples(Py.VersionTuple(tag), oldest) < 0)
                continue;
            if (pre && !testBuilds)
                continue;
            // "v2.1.0" and "V2.1.0" both become "2.1.0". An empty tag stays empty.
            var name = tag.Length > 0 && (tag[0] == 'v' || tag[0] == 'V') ? tag[1..] : tag;
            // A missing or empty html_url falls back to the releases page from launcher_tables.json.
            chosen.Add(new ReleaseChoice(name, zip, Str(rel["html_url"]) is { Length: > 0 } u ? u : fallbackPage, pre));
        }
        // By number descending, the final stable one before the test build, and a tie
        // between two kept in the order GitHub gave.
        return chosen.Select((c, i) => (c, i))
            .OrderByDescending(x => x.c, Comparer<ReleaseChoice>.Create((a, b) =>
            {
                var by = Py.CompareTuples(Py.VersionTuple(a.Name), Py.VersionTuple(b.Name));
                // For the same number, a stable release's !Test is true and compares greater. In a
                // descending sort, stable "1.2" therefore comes before test "1.2".
                return by != 0 ? by : (!a.Test).CompareTo(!b.Test); // the final one first
            }))
            .ThenBy(x => x.i).Select(x => x.c).ToList();
    }

    /// Reads a GitHub API answer as JSON, giving up after 15 seconds; a failed or cut
    /// off answer arrives as an IOException.
    public static async Task<JsonNode?> GithubJson(string url)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Accept.ParseAdd("application/vnd.github+json");
            // One 15-second budget covers both sending the request and reading the body.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var resp = await http.SendAsync(req, cts.Token);
            resp.EnsureSuccessStatusCode();
            return JsonNode.Parse(await resp.Content.ReadAsStringAsync(cts.Token));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            throw new IOException("the answer from GitHub stopped partway or failed (" + ex.Message + ")", ex);
        }
    }

    /// A release runs on Linux when an asset's name holds "linux", in any case.
    public static bool HasLinuxAsset(JsonObject release) =>
        release["assets"] is JsonArray assets &&
        assets.OfType<JsonObject>().Any(a => Str(a["name"])?.Contains("linux", StringComparison.OrdinalIgnoreCase) == true);
}
