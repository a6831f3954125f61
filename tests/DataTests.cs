/*
 * Checks the launcher's settings logic and the embedded tables it relies on. It covers migrating
 * saved launcher values into bbport.ini and back, loading and resetting launcher settings, the
 * consistency of the page, store and launcher tables, the whole-release lists, render size
 * choices, value normalisation and the checkpoint list. Each test instance gets its own temporary
 * folder, created in the constructor and deleted in Dispose.
 */
using System.Text.Json.Nodes;
using Uncharted.Logic;

// The two embedded tables, read through the code that reads them.
[Collection("GameFiles")]   // its Paths set the static GameFiles.IndexDir too
public class DataTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "datatests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The folder exists before any test runs, so tests can write into dir at once.
    /// </summary>
    public DataTests() => Directory.CreateDirectory(dir);

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void MigrateWritesTheLauncherValuesOnceAndKeepsForeignLines()
    {
        var ini = Path.Combine(dir, "bbport.ini");
        // A foreign comment, a foreign key, a value that itself contains '=', and an old hdr=0
        // line.
        File.WriteAllText(ini, "# mine\nshow_fps_graph=1\nmod_path=a=b\nhdr=0\n");
        var saved = new JsonObject
        {
            ["hdr"] = "on", ["perf_display"] = true, ["fullscreen"] = false, ["window_size"] = "1280x720",
            ["upscaler"] = "dlss", ["fps_limit"] = 300, ["start"] = "u2",
        };
        // The first Migrate writes and returns true. The second finds nothing left to change and
        // returns false, so the values are written only once.
        Assert.True(Store.Migrate(ini, saved));
        Assert.False(Store.Migrate(ini, saved));
        // Foreign lines keep their place and text, mod_path=a=b included, and the launcher's hdr
        // on replaces hdr=0 in place as hdr=1.
        Assert.Equal(["# mine", "show_fps_graph=1", "mod_path=a=b", "hdr=1"], File.ReadAllLines(ini)[..4]);
        var values = Store.Load(ini);
        // The frame-time graph turns the fps counter into the full overlay; a limit past the slider is clamped.
        Assert.Equal(("full", "0", "dlss", "240"), (values["perf_display"], values["fullscreen"], values["upscaler"], values["fps_limit"]));
        // ToLauncher maps the store's values back to launcher form, with AppDefaults filling any
        // option missing from values: hdr 1 returns as on and perf_display full returns as true.
        var back = Store.ToLauncher(values, LauncherSettings.AppDefaults);
        Assert.Equal("on", (string?)back["hdr"]);
        Assert.True((bool)back["perf_display"]!);
        Assert.False((bool)back["fullscreen"]!);
        Assert.Equal("1280x720", (string?)back["window_size"]);
        // Every option has a launcher default; a launcher-only setting never reaches the store.
        Assert.Equal(Store.Options.Count, back.Count);
        Assert.DoesNotContain("start", Store.FromLauncher(saved).Keys);
    }

    [Fact]
    public void LoadReadsBothTablesAndResetKeepsTheFolders()
    {
        var p = new Paths(Path.Combine(dir, "port"), new Dictionary<string, string>
        {
            ["BB_DATA_DIR"] = Path.Combine(dir, "data"), ["APPDATA"] = Path.Combine(dir, "appdata"),
        });
        Directory.CreateDirectory(Path.GetDirectoryName(p.ConfigFile)!);
        // Load moves hdr into bbport.ini, as the next assert shows, while rail_wide stays a
        // launcher setting.
        File.WriteAllText(p.ConfigFile, """{"game_dir": "/games/u", "hdr": "on", "rail_wide": true}""");
        var ls = LauncherSettings.Load(p);
        Assert.Contains("hdr=1", File.ReadAllLines(p.IniPath));
        // start and render_resolution are missing from the file, so they come from the defaults:
        // u1 and 1080.
        Assert.Equal(("on", "u1", "1080"), (ls.Get("hdr"), ls.Get("start"), ls.Get("render_resolution")));
        Assert.True(ls.On("rail_wide"));
        // Reset returns settings to their defaults but keeps game_dir.
        ls.Reset();
        Assert.Equal(("/games/u", "off"), (ls.Get("game_dir"), ls.Get("hdr")));
        Assert.False(ls.On("rail_wide"));
    }

    [Fact]
    public void TablesHoldWhatThePageAndTheLauncherRead()
    {
        var defaults = LauncherSettings.AppDefaults;
        // Each page setting's own default must pass the page's check; why carries the reason into
        // the failure message.
        foreach (var key in PageSettings.Keys)
            Assert.True(PageSettings.Accept(key, defaults[key]!, out var why), key + ": " + why);
        // No store option maps to a page setting's key, so no value is held by both.
        Assert.DoesNotContain(Store.Options, o => PageSettings.Keys.Contains(o.Launcher));
        foreach (var list in new[] { "button_actions", "stick_actions", "menu_action", "pad_buttons", "games",
            "ui_languages", "switch_cheats", "switch_cheat_titles", "hdr_modes", "app_defaults" })
            Assert.NotNull(Tables.Launcher[list]);
        // With no modes listed and a 1920x1080 screen, the list is desktop plus the three sizes
        // that fit, ending with the screen's own size.
        Assert.Equal(["desktop", "1280x720", "1600x900", "1920x1080"],
            RenderSizes.FullscreenResolutions([], (1920, 1080)));
    }

    [Fact]
    public void TheWholeReleaseListMakesARelease()
    {
        // A release as one is unpacked: the release file beside the launcher and the folders.
        var rel = Directory.CreateDirectory(Path.Combine(dir, "rel")).FullName;
        File.WriteAllText(Path.Combine(rel, Versions.ReleaseFile), "v1.0");
        foreach (var n in Versions.WholeRelease.Skip(1)) Directory.CreateDirectory(Path.Combine(rel, n));
        // Without the first WholeRelease entry the folder is not a release; writing that entry
        // makes it one.
        Assert.False(Versions.IsWholeRelease(rel));
        File.WriteAllText(Path.Combine(rel, Versions.WholeRelease[0]), "");
        Assert.True(Versions.IsWholeRelease(rel));
        // Every program file is either in WholeRelease or is the release file, and none of them is
        // among the names SwitchKeep lists.
        Assert.Subset(Versions.ProgramFiles.ToHashSet(), Versions.WholeRelease.Append(Versions.ReleaseFile).ToHashSet());
        Assert.Empty(Versions.ProgramFiles.Intersect(Versions.SwitchKeep));
    }

    [Theory]
    [InlineData(null, 1920, 1080, false, null)]                         // no choice: the game's own 1080
    [InlineData("auto", 2560, 1440, true, null)]                        // a small card: the game's own
    [InlineData("auto", 2560, 1440, false, "2560x1440 2560x1440")]      // native, within the budget
    [InlineData("native", 3840, 2160, false, "2560x1440 3840x2160")]    // cut to the pixel budget
    [InlineData("3840x2160", 1920, 1080, false, "3840x2160 3840x2160")] // 4K as it is
    [InlineData("4k_upscaled", 1920, 1080, false, "1920x1080 3840x2160")]
    [InlineData("4k_upscaled", 3440, 1440, false, "1920x800 3840x1600")]
    [InlineData("supersampled", 1920, 1080, false, "2560x1440 2880x1620")]
    [InlineData("quality", 2560, 1440, false, "1696x960 2560x1440")]
    [InlineData("1280x720", 1920, 1080, false, "1280x720 1920x1080")]
    [InlineData("bogus", 1920, 1080, false, null)]
    public void ComputeFollowsTheRenderTable(string? choice, int w, int h, bool small, string? want)
    {
        // small stands in for the answer about the card, and the auto rows show that it matters:
        // true gives null. A null result must match a null want; otherwise Internal and Record are
        // joined by a space. For example, native on 3840x2160 renders at 2560x1440 and records at
        // 3840x2160, and 4k_upscaled on 3440x1440 records at 3840x1600 and renders at half of each
        // side, 1920x800.
        var got = RenderSizes.Compute(choice, (w, h), () => small);
        Assert.Equal(want, got is { } r ? r.Internal + " " + r.Record : null);
    }

    /// <summary>
    /// Normal returns the text to store, or null for a refused value. hdr is trimmed and
    /// case-insensitive (" On " gives 1), upscaler names must match exactly (FSR is refused), and
    /// fps_limit drops a trailing zero and lifts -5 to 0.
    /// </summary>
    [Theory]
    [InlineData("hdr", " On ", "1")]
    [InlineData("hdr", "maybe", null)]
    [InlineData("upscaler", "fsr4", "fsr4")]
    [InlineData("upscaler", "FSR", null)]
    [InlineData("fps_limit", "72.50", "72.5")]
    [InlineData("fps_limit", "-5", "0")]
    [InlineData("fps_limit", "fast", null)]
    public void NormalTakesWhatTheKindTakes(string key, string value, string? want) =>
        Assert.Equal(want, Store.ByKey[key].Normal(value));

    [Fact]
    public void NormalKeepsTextOnOneLine()
    {
        // An option built by hand with every required member set and Kind Text, to test text
        // normalisation on its own.
        var text = new Option
        {
            Key = "t", Launcher = "t", Kind = Option.Text, Default = "", Page = "", Section = "", Label = "", Desc = "",
            Row = "", When = "", Live = false, Values = [], Env = [], Games = [], Sets = [],
        };
        // Each of \r and \n becomes a space and the ends are trimmed, so " a\r\nb " gives a, two
        // spaces, then b.
        Assert.Equal("a  b", text.Normal(" a\r\nb "));
        // Normal also takes a non-string value: vsync true gives 1.
        Assert.Equal("1", Store.ByKey["vsync"].Normal(true));
    }

    [Fact]
    public void CheckpointsStartEveryChapter()
    {
        // The chapter counts per game are 22, 26 and 22.
        foreach (var (g, chapters) in new[] { (1, 22), (2, 26), (3, 22) })
        {
            var list = Saves.Checkpoints(g);
            Assert.Equal(Enumerable.Range(1, chapters), list.Select(c => c.Chapter));
            // Each chapter's first task packs game, chapter and 1 into bytes: game 1, chapter 1 is
            // 1<<16 | 1<<8 | 1 = 0x10101.
            Assert.All(list, c => Assert.Equal((uint)(g << 16 | c.Chapter << 8 | 1), c.Task));
        }
        // 0x10101 is game 1's first chapter, at row 0. 0x20101 carries game 2 in its top byte, so
        // looking it up under game 1 gives an unknown result.
        Assert.Equal(("Ambushed", 0), (Saves.Lookup(1, 0x10101).ChapterTitle, Saves.Lookup(1, 0x10101).Row));
        Assert.False(Saves.Lookup(1, 0x20101).Known);
    }
}
