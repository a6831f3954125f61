using System.Text.Json.Nodes;
using Uncharted.Launcher.Host;

/// The window's part for Backend's tests: what the backend posts is recorded, and a
/// test waits for the posts it expects, in the order they come.
sealed class RecordingHost : IHost
{
    readonly List<JsonObject> posts = new();
    int seen;
    public int Minimized, Activated;

    public bool CustomChrome => false;
    public string Origin => "test://";
    public event Action<string, string[]>? Message { add { } remove { } }
    public void Run() { }
    public void Post(string json) { lock (posts) posts.Add((JsonObject)JsonNode.Parse(json)!); }
    public void Minimize() => Minimized++;
    public void ToggleMaximize() { }
    public void Close() { }
    public void Activate() => Activated++;
    public void Attention(string title, string text) { }
    public string? PickFile(string title, string filterName, string pattern) => null;
    public string? PickFolder(string title) => null;
    public void Invoke(Action a) => a();

    /// The first post after the last one waited for that matches.
    public JsonObject Wait(string t, Func<JsonObject, bool>? match = null, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            lock (posts)
                for (; seen < posts.Count; seen++)
                    if ((string?)posts[seen]["t"] == t && (match == null || match(posts[seen])))
                        return posts[seen++];
            if (DateTime.UtcNow > until)
                lock (posts) throw new TimeoutException($"no {t}; posted: " + string.Join("\n", posts.Select(p => p.ToJsonString())));
            Thread.Sleep(20);
        }
    }
}
