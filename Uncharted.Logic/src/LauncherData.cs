using System.Text.Json.Nodes;

namespace Uncharted.Logic;

/// <summary>The launcher's own data folder: the settings file, the diagnosis log and its backup
/// (Python <c>LAUNCHER_DATA</c>, <c>_data_dir</c>, <c>_default_log_path</c>).</summary>
public static class LauncherData
{
    /// <summary>The fallback data folder: the per-user AppData on Windows, XDG cache elsewhere.</summary>
    public static string Fallback()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Uncharted", "launcher");
        var xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        // With XDG_CACHE_HOME unset or empty this is ~/.cache/uncharted-launcher.
        return Path.Combine(string.IsNullOrEmpty(xdg) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache") : xdg, "uncharted-launcher");
    }

    /// <summary>Picks beside the saves, falling back to <paramref name="fallback"/> when unwritable.
    /// Returns the folder and its note (Python <c>_data_dir</c>).</summary>
    public static (string Folder, string Note) Choose(string userDirSetting, string defaultUserDir, string fallback)
    {
        // A blank or whitespace setting means the default; a relative one resolves against the
        // current directory.
        var folder = Path.Combine(Path.GetFullPath(
            userDirSetting.Trim().Length > 0 ? userDirSetting.Trim() : defaultUserDir), "launcher");
        if (Writable(folder)) return (folder, "beside the saves");
        // The fallback is created but not probed; a failure here throws to the caller.
        Directory.CreateDirectory(fallback);
        return (fallback, folder + " cannot be written: the per-user folder");
    }

    /// <summary>Whether the folder can be created and written.</summary>
    public static bool Writable(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // The process id keeps two launchers probing one folder from clashing.
            var probe = Path.Combine(dir, $".write-check-{Environment.ProcessId}");
            // Only a real write proves access; an existing folder may still refuse files.
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException) { return false; }
    }

    /// <summary>The user folder the settings file names, or empty while it cannot be read yet (Python <c>_peek_user_dir</c>).</summary>
    public static string PeekUserDir(string settingsFile)
    {
        try
        {
            // Any failure, or a user_dir that is not a string, gives "", which Choose treats as
            // the default folder.
            if (File.Exists(settingsFile)
                && LauncherSettings.ParseObject(File.ReadAllText(settingsFile)) is JsonObject obj
                && obj["user_dir"] is JsonValue v && v.TryGetValue<string>(out var ud))
                return ud;
        }
        catch (Exception) { }
        return "";
    }
}
