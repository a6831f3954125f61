using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Uncharted.Logic;

public static partial class Versions
{
    /// The release a port folder holds, without a leading "v", or null when it holds none.
    public static string? ReleaseName(string folder)
    {
        string text;
        // A missing or unreadable release file, or a path that cannot be used, gives null rather
        // than an error.
        try { text = File.ReadAllText(Path.Combine(folder, ReleaseFile)).Trim(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { return null; }
        // "v1.4" gives "1.4". A file holding only "v" or whitespace gives null.
        var name = text.Length > 0 && (text[0] == 'v' || text[0] == 'V') ? text[1..] : text;
        return name.Length > 0 ? name : null;
    }

    /// The release the port folder names when it is the given version or a build of it
    /// (version-...); otherwise the given version.
    public static string InstalledRelease(string portDir, string version)
    {
        var local = ReleaseName(portDir);
        // With version "1.4", a file naming "1.4-rc2" gives "1.4-rc2", but "1.40" gives "1.4",
        // because only a dash after the version counts as a build of it.
        return local != null && (local == version || local.StartsWith(version + "-")) ? local : version;
    }

    /// The name of the folder the replaced version is kept in: the version with every
    /// character but letters, digits, '.', '_' and '-' replaced, or "unknown".
    public static string BackupFolderName(string version)
    {
        // "1.4 beta/2" becomes "1.4_beta_2". An empty version becomes "unknown".
        var s = Regex.Replace(version, "[^0-9A-Za-z._-]", "_");
        return s.Length > 0 ? s : "unknown";
    }

    /// Whether a folder holds an unpacked release: Uncharted.exe and the folders that
    /// WholeRelease lists after it.
    public static bool IsWholeRelease(string folder) =>
        File.Exists(Path.Combine(folder, "Uncharted.exe"))
        && WholeRelease.Skip(1).All(n => Directory.Exists(Path.Combine(folder, n)));

    /// Kept old versions of the program, newest first: each version's name paired with
    /// its folder, the name from its release file or else the folder's own. Folders
    /// without an unpacked release (IsWholeRelease) and the staging folder are left out.
    public static List<(string Version, string Path)> VersionBackups(string versionsDir)
    {
        List<string> dirs;
        // The staging folder and incomplete folders are left out here, so PruneBackups removes
        // them.
        try { dirs = Directory.EnumerateDirectories(versionsDir).Where(p => Path.GetFileName(p) != IncomingDir && IsWholeRelease(p)).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
        // A folder whose time cannot be read sorts last and is the first to be pruned.
        DateTime Left(string p) { try { return Directory.GetLastWriteTimeUtc(p); } catch { return DateTime.MinValue; } }
        return dirs.OrderByDescending(Left).Select(p => (ReleaseName(p) ?? Path.GetFileName(p), p)).ToList();
    }

    /// Removes everything in the versions folder but the newest kept old versions
    /// (keep_backups of them unless told otherwise); does nothing while a switch's
    /// record is there.
    public static void PruneBackups(string versionsDir, int? keep = null)
    {
        // While a journal is present, the versions folder may hold parked files of the installed
        // version, and none of it is touched.
        if (File.Exists(Path.Combine(versionsDir, JournalName)))
            return;
        // A keep of 0 or less keeps nothing and empties the folder.
        var kept = VersionBackups(versionsDir).Take(keep ?? KeepBackups).Select(b => Norm(b.Path)).ToHashSet();
        string[] contents;
        try { contents = Directory.GetFileSystemEntries(versionsDir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        foreach (var item in contents)
        {
            // Loose files, the staging folder and folders without a whole release go too. Failures
            // are ignored and leave the item in place.
            if (kept.Contains(Norm(item)))
                continue;
            if (Directory.Exists(item)) RemoveTree(item, ignoreErrors: true);
            else { try { File.Delete(item); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
        }
    }

    /// <summary>
    /// Full path, no trailing separator, lower case: the form every path comparison here uses.
    /// </summary>
    private static string Norm(string p) => Path.GetFullPath(p).TrimEnd('\\', '/').ToLowerInvariant();

    /// The player-choosable folders (launcher_tables.json "player_folders") given in the
    /// settings that lie inside one of the given roots, with each path spelled as the
    /// settings gave it. An empty path counts as in none of the roots.
    public static List<string> FoldersInside(JsonObject settings, IEnumerable<string> roots)
    {
        string Real(string p)
        {
            try
            {
                var full = Path.GetFullPath(p);
                var info = new DirectoryInfo(full);
                // An existing folder that is a link is compared by its final target.
                var target = !info.Exists ? full : info.ResolveLinkTarget(true)?.FullName ?? full;
                // '/' is turned into '\\' so that both spellings compare equal.
                return target.TrimEnd('\\', '/').ToLowerInvariant().Replace('/', '\\');
            }
            catch { return p.ToLowerInvariant(); }
        }
        var bases = roots.Select(Real).ToList();
        var inside = new List<string>();
        foreach (var key in Tables.Strings("player_folders"))
        {
            var given = GameFiles.Str(settings, key).Trim();
            if (given.Length == 0) continue;
            var path = Real(given);
            // The separator keeps a sibling such as "c:\\games2" from counting as inside
            // "c:\\games".
            if (bases.Any(b => path == b || path.StartsWith(b + @"\")))
                inside.Add(given);
        }
        return inside;
    }

    public static bool FolderEmpty(string folder)
    {
        // A folder that cannot be read counts as empty.
        try { return !Directory.EnumerateFileSystemEntries(folder).Any(); }
        catch { return true; }
    }

    /// Removes a folder and everything under it. Read-only flags are cleared first, so
    /// an archive that kept them does not block the removal.
    public static void RemoveTree(string folder, bool ignoreErrors = false)
    {
        try
        {
            // When ignoreErrors is false, a missing path is no error. When it is true, a missing
            // folder fails inside the try and is swallowed.
            if (!Directory.Exists(folder) && !ignoreErrors && !File.Exists(folder)) return;
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                try
                {
                    var attrs = File.GetAttributes(file);
                    if ((attrs & FileAttributes.ReadOnly) != 0) File.SetAttributes(file, attrs & ~FileAttributes.ReadOnly);
                }
                catch { }
            Directory.Delete(folder, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // With ignoreErrors, whatever could not be deleted stays where it is.
            if (!ignoreErrors) throw;
        }
    }

    /// A folder's total file size; what cannot be read counts as nothing.
    public static long FolderSize(string folder)
    {
        long total = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                try { total += new FileInfo(file).Length; }
                catch { }
        }
        catch { }
        return total;
    }

    /// Removes the whole versions folder with every kept old version. Refuses while a
    /// switch's record is on disk: the versions folder would hold files of the version
    /// you had.
    public static void RemoveBackups(string versionsDir)
    {
        if (File.Exists(Path.Combine(versionsDir, JournalName)))
            throw new IOException(StuckText);
        // Unlike pruning, a failure to delete here is passed to the caller.
        if (Directory.Exists(versionsDir)) RemoveTree(versionsDir);
    }

    /// <summary>
    /// The journal sits in the installation's own versions folder.
    /// </summary>
    public static bool SwitchStuck(string target) => File.Exists(JournalPath(target));

    public static bool SameDrive(string a, string b)
    {
        // "C:\\" becomes "c:". A network root compares by its share name.
        string Root(string p) => Path.GetPathRoot(Path.GetFullPath(p))!.TrimEnd('\\').ToLowerInvariant();
        try
        {
            // A path that does not exist never counts as the same drive, so the callers take the
            // copy or the refusal path.
            if ((!Directory.Exists(a) && !File.Exists(a)) || (!Directory.Exists(b) && !File.Exists(b))) return false;
            return Root(a) == Root(b);
        }
        catch { return false; }
    }
}
