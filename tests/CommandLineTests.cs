/*
 * Runs the built launcher executable as a separate process with command-line options and checks
 * its exit code, its combined output and the files it leaves. Run points every folder the launcher
 * uses into a fresh temporary root through environment variables. PortAndGame fills that root with
 * a copy of the stub port and a game folder for the play and print-env cases. Release builds a
 * minimal whole release, which BackendTests uses too. The repair and switch tests lay out
 * half-done or pending version switches by hand.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

/// The launcher's command-line uses, each run as a process of the built launcher as README runs it.
public class CommandLineTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder at once, so each test instance has
    /// its own tree.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("uc-cli-").FullName;
    /// <summary>
    /// Only a path; PortAndGame creates it by copying into it.
    /// </summary>
    string Port => Path.Combine(root, "port");

    public void Dispose() => Directory.Delete(root, true);

    /// Runs the launcher with every folder it reads or writes inside this test's own folder.
    (int Code, string Out) Run(Dictionary<string, string>? extra, params string[] args)
    {
        // The launcher executable is expected beside the test assembly. UseShellExecute must be
        // false for the streams to be redirected and for the environment to be set.
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "UnchartedLauncher"))
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // The base variables come first, then extra. A key in extra is assigned after the base one
        // and replaces it; BB_BENCHMARK, for instance, is simply added. Every folder variable
        // points under root.
        foreach (var (k, v) in new Dictionary<string, string>
        {
            ["HOME"] = root, ["APPDATA"] = Path.Combine(root, "appdata"), ["UNCHARTED_TEST_ROOT"] = Path.Combine(root, "test"),
            ["UNCHARTED_PORT_DIR"] = Port, ["BB_DATA_DIR"] = Path.Combine(root, "data"),
            ["UNCHARTED_PYTHON"] = "python3", ["UNCHARTED_OFFLINE"] = "1", ["STUB_SECONDS"] = "0",
        }.Concat(extra ?? [])) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        // Both streams are read asynchronously before the wait, so neither pipe can fill up and
        // block the launcher while the test waits for it to end.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        // A run longer than 60 seconds fails the test. The output is stdout followed by stderr.
        Assert.True(p.WaitForExit(60000), "the launcher did not end");
        return (p.ExitCode, output.Result + error.Result);
    }

    /// A copy of the port stand-in, and a first game folder the launcher's settings point at.
    string PortAndGame()
    {
        // Copies the whole stub tree into Port.
        Uncharted.Logic.Versions.CopyTree(BackendTests.Stubs(), Port);
        string game = Path.Combine(root, "game");
        Directory.CreateDirectory(Path.Combine(game, "u1data"));
        File.WriteAllText(Path.Combine(game, "eboot.bin"), "stand-in");
        Directory.CreateDirectory(Path.Combine(root, "data"));
        // The settings go into the data folder that BB_DATA_DIR names, and hold only game_dir.
        File.WriteAllText(Path.Combine(root, "data", "launcher_settings.json"), new JsonObject { ["game_dir"] = game }.ToJsonString());
        return game;
    }

    [Fact]
    public void PrintEnvWritesTheGameEnvironmentForTheAskedGame()
    {
        string game = PortAndGame();
        string json = Path.Combine(root, "env.json");
        // --start u2, --vram 4096 and --prepare come back below as BB_EXE, BB_GPU_VRAM_MIB and
        // BB_PREPARE_ONLY in the env object of the written JSON.
        var (code, _) = Run(null, "--print-env", json, "--start", "u2", "--vram", "4096", "--prepare");
        Assert.Equal(0, code);
        var doc = JsonNode.Parse(File.ReadAllText(json))!;
        Assert.Equal("u2", (string?)doc["env"]!["BB_EXE"]);
        Assert.Equal(game, (string?)doc["env"]!["BB_GAME_DIR"]);
        Assert.Equal("4096", (string?)doc["env"]!["BB_GPU_VRAM_MIB"]);
        Assert.Equal("1", (string?)doc["env"]!["BB_PREPARE_ONLY"]);
        Assert.Null(doc["env"]!["BB_SKIP_COLLECTION_MENU"]);
        // Besides env, the file carries the input.ini text and the log header for the asked game.
        Assert.Contains("[keyboard]", (string?)doc["input_ini"]);
        Assert.Contains("starting u2", (string?)doc["log_header"]);
    }

    [Fact]
    public void RepairUndoesASwitchThatStoppedHalfway()
    {
        string target = Path.Combine(root, "install"), source = Path.Combine(root, "incoming");
        // The backup folder sits under the install's versions folder, as the launcher keeps old
        // releases.
        string backup = Path.Combine(target, "versions", "1.0");
        // The switch had parked the old bin and brought the new one in when it stopped.
        Directory.CreateDirectory(Path.Combine(backup, "bin"));
        File.WriteAllText(Path.Combine(backup, "bin", "which.txt"), "old");
        Directory.CreateDirectory(Path.Combine(target, "bin"));
        File.WriteAllText(Path.Combine(target, "bin", "which.txt"), "new");
        // Both lists name bin: the old bin had gone to backup and the new one had come in from
        // source.
        File.WriteAllText(Path.Combine(target, "versions", ".switch-journal.json"), new JsonObject
        {
            ["target"] = target, ["source"] = source, ["backup"] = backup,
            ["leaving"] = new JsonArray("bin"), ["incoming"] = new JsonArray("bin"),
        }.ToJsonString());

        var (code, output) = Run(null, "--repair", target);
        Assert.Equal(0, code);
        Assert.Contains("was undone", output);
        // The old bin is back in target and the new one is back in a recreated source; the journal
        // is gone.
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "bin", "which.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(source, "bin", "which.txt")));
        Assert.False(File.Exists(Path.Combine(target, "versions", ".switch-journal.json")));
        // Nothing is left to repair the second time.
        Assert.Equal((0, "nothing to repair"), (Run(null, "--repair", target).Code, Run(null, "--repair", target).Out.Trim()));
    }

    /// A release as the tables' whole_release asks: the frozen launcher first, then its folders.
    internal static void Release(string folder, string name)
    {
        // Four folders plus release.txt and an executable Uncharted.exe, which is a shell script
        // that exits with 0.
        foreach (var dir in new[] { "scripts", "shaders", "bin", "notes" })
            Directory.CreateDirectory(Path.Combine(folder, dir));
        File.WriteAllText(Path.Combine(folder, "release.txt"), name);
        File.WriteAllText(Path.Combine(folder, "Uncharted.exe"), "#!/bin/sh\nexit 0\n");
        // 0b111_101_101 is octal 755: read, write and execute for the owner, and read and execute
        // for group and others.
        File.SetUnixFileMode(Path.Combine(folder, "Uncharted.exe"), (UnixFileMode)0b111_101_101);
    }

    [Fact]
    public void SwitchVersionPutsTheReleaseInPlaceAndKeepsTheOldOne()
    {
        string target = Path.Combine(root, "install"), source = Path.Combine(root, "release");
        Release(target, "1.0.0");
        Directory.CreateDirectory(Path.Combine(target, "user"));   // the player's own, never moved
        // The incoming release differs from the installed one only in its release.txt.
        Release(source, "1.1.0");

        // The launcher that asked for the switch has already ended.
        using var asked = Process.Start("true")!;
        asked.WaitForExit();
        // The arguments are the install folder, the new release folder, the name for the old
        // release, and the id of a process that has already ended.
        var (code, _) = Run(null, "--switch-version", target, source, "1.0.0", asked.Id.ToString());
        Assert.Equal(0, code);
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(target, "release.txt")));
        // The old release now sits in versions under the name given on the command line.
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(target, "versions", "1.0.0", "release.txt")));
        Assert.True(Directory.Exists(Path.Combine(target, "user")));
        // The player's user folder is still in place, and no journal is left once the switch has
        // completed.
        Assert.False(File.Exists(Path.Combine(target, "versions", ".switch-journal.json")));
    }

    [Fact]
    public void PlayRunsTheGameAndReturnsItsExitCode()
    {
        string game = PortAndGame();
        // --play starts the game from the saved game_dir, and the game's output reaches the
        // launcher's own output.
        var (code, output) = Run(null, "--play");
        Assert.Equal(0, code);
        Assert.Contains("Entering original x86-64 code", output);
        // The run log goes to the user folder under BB_DATA_DIR, that is, root/data/user.
        Assert.Contains("Entering original x86-64 code", File.ReadAllText(Path.Combine(root, "data", "user", "last_run.log")));
        // The port's own failure code comes back: a benchmark before the shaders are prepared.
        Assert.Equal(60, Run(new() { ["BB_BENCHMARK"] = "1" }, "--play").Code);
    }
}
