using System;
using System.Collections.Generic;
using System.IO;

namespace Uncharted.Logic;

// Where the launcher keeps what it reads and writes, decided once here rather than at each place.
public sealed class Paths
{
    public string PortDir { get; }
    public string DataDir { get; }
    public string PortableFile => Path.Combine(DataDir, "launcher_settings.json");
    public string AppDataConfigFile { get; }
    // The settings file in use: the portable one in the data folder when it exists, or else the one
    // under Application Data.
    public string ConfigFile { get; set; }
    // True when the portable file is the one in use.
    public bool Portable => string.Equals(ConfigFile, PortableFile, StringComparison.OrdinalIgnoreCase);

    // Values not given come from the environment; an empty data folder or Application Data falls back.
    public Paths(string? portDir = null, IDictionary<string, string>? env = null)
    {
        // The explicit folder wins over UNCHARTED_PORT_DIR, which wins over the program's own
        // folder. When env is given, the process environment is never read. PortDir must be set
        // before ShadersDir is used at the end of the constructor.
        PortDir = Path.GetFullPath(portDir
            ?? (env is null ? Environment.GetEnvironmentVariable("UNCHARTED_PORT_DIR") : (env.TryGetValue("UNCHARTED_PORT_DIR", out var pd) ? pd : null))
            ?? AppContext.BaseDirectory.TrimEnd('\\', '/'));
        string? dataDir = env is null ? Environment.GetEnvironmentVariable("BB_DATA_DIR") : (env.TryGetValue("BB_DATA_DIR", out var bd) ? bd : null);
        // An empty BB_DATA_DIR counts as unset, so the data sits beside the port.
        DataDir = string.IsNullOrEmpty(dataDir) ? PortDir : dataDir;
        string? appdata = env is null ? Environment.GetEnvironmentVariable("APPDATA") : (env.TryGetValue("APPDATA", out var ad) ? ad : null);
        // Without APPDATA the user profile folder is used instead.
        string appDataBase = string.IsNullOrEmpty(appdata) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : appdata;
        AppDataConfigFile = Path.Combine(appDataBase, "uncharted-launcher", "settings.json");
        // Chosen once here; a portable file made later is not picked up unless ConfigFile is set.
        ConfigFile = File.Exists(PortableFile) ? PortableFile : AppDataConfigFile;
        Env = env;
        // The game file index is kept in the shaders folder.
        GameFiles.IndexDir = ShadersDir;
    }

    // The environment variables this launcher goes by - or the process environment when none were
    // given.
    public IDictionary<string, string>? Env { get; }

    /// <summary>
    /// Looks in the given dictionary when there is one, otherwise in the process environment.
    /// </summary>
    public string? GetEnv(string name) => Env is null
        ? Environment.GetEnvironmentVariable(name)
        : (Env.TryGetValue(name, out var v) ? v : null);

    /// <summary>
    /// Read on every access; an empty BB_CONFIG falls back to bbport.ini in the data folder.
    /// </summary>
    public string IniPath => GetEnv("BB_CONFIG") is { Length: > 0 } c ? c : Path.Combine(DataDir, "bbport.ini");
    public string InputIniPath => GetEnv("BB_INPUT_CONFIG") is { Length: > 0 } c ? c : Path.Combine(DataDir, "input.ini");
    public string ShadersDir => Path.Combine(PortDir, "shaders");
    public string UserDir => Path.Combine(DataDir, "user");
    public string VersionsDir => Path.Combine(PortDir, "versions");
    public string UpdateDir => Path.Combine(Path.GetTempPath(), "uncharted-update");
    public string Fsr4Dir => Path.Combine(PortDir, "fsr4_shaders");
    public string FrozenLauncher => Path.Combine(PortDir, "Uncharted.exe");
    /// <summary>
    /// Checks the disk each time it is read.
    /// </summary>
    public bool Frozen => File.Exists(FrozenLauncher);
}
