using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Uncharted.Launcher;
using Uncharted.Logic;

// The launcher's page as the window gets it from the embedded resources, held against what
// Backend's source files register and send.
public class PageTests
{
    static string Page(string name) => Encoding.UTF8.GetString(new Content().Get("/ui/" + name)!.Value.Bytes);

    // Backend*.cs, found from this file's own place in the source tree.
    static string Backend([CallerFilePath] string here = "") => string.Concat(Directory
        .GetFiles(Path.Combine(Path.GetDirectoryName(here)!, "..", "Uncharted.Launcher", "src"), "Backend*.cs")
        .Select(File.ReadAllText));

    static string[] Names(string text, string pattern, RegexOptions options = RegexOptions.None) =>
        Regex.Matches(text, pattern, options).Select(m => m.Groups[1].Value).Distinct().Order().ToArray();

    [Fact]
    public void ThePageHoldsWhatPageFilterRewritesAndEveryFileItLoads()
    {
        string html = Page("index.html");
        Assert.Contains("<html lang=\"en\"", html);
        Assert.Contains("<div class=\"win\"", html);
        foreach (string file in Names(html, @"(?:src|href)=""([^""]+)""").Concat(Tables.GameKeys.Select(g => $"img/{g}.jpg")))
            Assert.NotNull(new Content().Get("/ui/" + file));
    }

    [Fact]
    public void ThePageSendsEveryCommandBackendRegistersAndHandlesEveryMessageItSends()
    {
        string js = Page("app.js"), backend = Backend();
        // On("name", ...) registers; ls.On("key") is a settings switch. noop and versions.confirm
        // come only back from the backend's own questions, as the dialog's reply.
        string[] registered = Names(backend, @"(?<![.\w])On\(""([^""]+)""").Except(["noop", "versions.confirm"]).ToArray();
        Assert.Equal(registered, Names(js, @"\bcmd\('([^']+)'"));
        // The page's handlers are the keys of its `on` table.
        Assert.Equal(Names(backend, @"\[""t""\] = ""(\w+)"""),
            Names(js[js.IndexOf("const on = {")..], @"^  (\w+)[:,]", RegexOptions.Multiline));
    }
}
