using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace Uncharted.Logic;

public static partial class Versions
{
    /// Where the state of a switch is recorded while its folders are still being
    /// renamed back and forth: the installation's versions folder. A record left there
    /// means the move stopped halfway, and it is repaired before a new one is taken.
    public const string JournalName = ".switch-journal.json";

    /// The log file the switcher writes its steps to.
    public static string? SwitchLogPath = Path.Combine(Path.GetTempPath(), "uncharted-switch.log");

    /// The journal's place in the installation's versions folder.
    private static string JournalPath(string target) => Path.Combine(target, "versions", JournalName);

    /// Records where a switch stands, next to the folders while their contents are
    /// being moved between installations: <paramref name="leaving"/> and
    /// <paramref name="incoming"/> are the names to move, in the order they are
    /// moved. Written beside the file and renamed over it, so a death inside the
    /// write itself never leaves a record half there.
    private static void WriteJournal(string target, string source, string backup, List<string> leaving, List<string> incoming)
    {
        // Only the plan is recorded. Repair works out how far the switch got from which names
        // exist where.
        var j = new JsonObject
        {
            ["target"] = target, ["source"] = source, ["backup"] = backup,
            ["leaving"] = new JsonArray([.. leaving.Select(n => (JsonNode)n)]),
            ["incoming"] = new JsonArray([.. incoming.Select(n => (JsonNode)n)]),
        };
        Directory.CreateDirectory(Path.Combine(target, "versions"));
        var path = JournalPath(target);
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(Encoding.UTF8.GetBytes(j.ToJsonString()));
            // Forced to disk before the rename, so the journal that appears is complete.
            fs.Flush(true);
        }
        // The move overwrites, replacing a leftover journal of the same name.
        File.Move(tmp, path, true);
    }

    private static void DeleteJournal(string target)
    {
        // A journal that cannot be deleted stays and keeps blocking later switches.
        try { File.Delete(JournalPath(target)); } catch { }
    }

    /// Undoes a switch that stopped halfway and says what it did (null when there was
    /// nothing to do): what reached the installation is moved back where it came from,
    /// and every file still parked in the backup folder is put back into the
    /// installation. A record that does not fit together with the folders - hand
    /// edited, from another build, pointing where it should not - is set aside under
    /// another name, not followed.
    public static string? RepairInterrupted(string target)
    {
        var path = JournalPath(target);
        if (!File.Exists(path)) return null;
        JsonObject j;
        // Text that is not a JSON object ends up here too. The journal stays, so switches stay
        // refused.
        try { j = (JsonObject)JsonNode.Parse(File.ReadAllText(path))!; }
        catch (Exception ex)
        {
            SwitchLog("unreadable switch journal " + path + ": " + ex.Message);
            return $"A version change that stopped halfway could not be undone: its record ({path}) could not be read ({ex.Message}). If the port does not start, download it again; your saves and settings are not in its program files.";
        }
        var problem = JournalProblem(target, j);
        if (problem != null)
        {
            // Kept under another name rather than deleted.
            var kept = path + $".refused-{DateTime.Now:yyyyMMdd-HHmmss}";
            try { File.Move(path, kept, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { kept = path; }
            SwitchLog($"switch journal {path} refused ({problem}): nothing moved; kept as {kept}");
            return $"A record of a version change ({path}) was not used: {problem}. Nothing was moved.";
        }
        var source = (string)j["source"]!;
        var backup = (string)j["backup"]!;
        var stuck = new List<string>();
        // What arrived, back out of the installation; what left it comes back after.
        foreach (var n in ((JsonArray)j["incoming"]!).Select(x => (string)x!).AsEnumerable().Reverse())
        {
            var current = Path.Combine(target, n);
            var original = Path.Combine(source, n);
            // Skipped when the name never arrived or is back already. Rename never overwrites, so
            // a name in both places is left for the report.
            if (!PathExists(current) || PathExists(original)) continue; // not in the installation, or back already
            // The source folder may be gone, so it is made again for the names to return into.
            Directory.CreateDirectory(source);
            if (!RenameRetried(current, original)) stuck.Add(current);
        }
        foreach (var n in ((JsonArray)j["leaving"]!).Select(x => (string)x!).AsEnumerable().Reverse())
        {
            var current = Path.Combine(backup, n);
            var placed = Path.Combine(target, n);
            // A parked name comes back only when its place in the installation is free.
            if (PathExists(current) && !PathExists(placed) && !RenameRetried(current, placed)) stuck.Add(current);
        }
        // The journal stays, so the repair can be tried again once the files are free.
        if (stuck.Count > 0)
        {
            SwitchLog("repair of a stopped switch left: " + string.Join(", ", stuck));
            return "A version change that stopped halfway could not be undone completely: " + string.Join(", ", stuck);
        }
        // Only an emptied backup folder is removed.
        try { if (FolderEmpty(backup)) Directory.Delete(backup); } catch { }
        DeleteJournal(target);
        SwitchLog("a version change that stopped halfway was undone in " + target);
        return "A version change that stopped halfway was undone: the version you had is back.";
    }

    /// Whether a journal found in the versions folder fits this installation and is in
    /// shape to be followed. Null when it does; otherwise the reason, as the notice
    /// names it.
    private static string? JournalProblem(string target, JsonObject j)
    {
        if (j["source"] is not JsonValue sv || !sv.TryGetValue<string>(out var source)
            || j["backup"] is not JsonValue bv || !bv.TryGetValue<string>(out var backup))
            return "no source or backup folder";
        if (j["incoming"] is not JsonArray incomingArr || j["leaving"] is not JsonArray leavingArr)
            return "no lists of names";
        if (!Path.IsPathFullyQualified(source) || !Path.IsPathFullyQualified(backup))
            return "a folder that is no full path";
        var versions = Norm(Path.Combine(target, "versions"));
        // For a target of C:\\port, a backup of C:\\port\\versions\\1.4 fits, but
        // C:\\port\\versions\\a\\1.4 does not.
        if (!string.Equals(Path.GetDirectoryName(Norm(backup)), versions, StringComparison.OrdinalIgnoreCase))
            return "the backup " + backup + " is not in " + versions;
        // The source is neither the installation, nor its versions folder, nor inside
        // the installation outside the versions folder.
        var src = Norm(source);
        // A source under versions, such as the staging folder, is accepted, and so is one outside
        // the installation.
        if (src == Norm(target) || (Inside(src, Norm(target)) && !Inside(src, versions)) || src == versions)
            return "the source " + source + " is the installation itself";
        var keep = SwitchKeep;
        foreach (var n in incomingArr.Concat(leavingArr))
        {
            if (n is not JsonValue nv || !nv.TryGetValue<string>(out var name))
                return "a name that is no text";
            // Each name must be one plain component: "a\\b", "..", "" and names with invalid
            // characters are refused.
            if (name.Length == 0 || name == "." || name == ".." || Path.GetFileName(name) != name
                || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return "\"" + name + "\" is not one file name";
            if (keep.Contains(name)) // the installation's own folders never belong in a release
                return "\"" + name + "\" is a folder of yours, never part of a release";
        }
        return null;
    }

    /// <summary>
    /// The added separator keeps "c:\\port2" from counting as inside "c:\\port".
    /// </summary>
    private static bool Inside(string path, string folder) =>
        path.StartsWith(folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// Copies this executable into the update folder's "switcher" folder and starts
    /// the copy there to carry out a version change (--switch-version ...), without a
    /// window. Being a copy, it does not hold the installation's own file.
    public static Process StartSwitcher(string selfExe, string updateDir, string portDir, string source, string installed, int pid)
    {
        var work = Path.Combine(updateDir, "switcher");
        // A copy left from an earlier run is removed before this one.
        RemoveTree(work, ignoreErrors: true);
        Directory.CreateDirectory(work);
        var exe = Path.Combine(work, Path.GetFileName(selfExe));
        File.Copy(selfExe, exe, true);
        return Process.Start(new ProcessStartInfo(exe)
        {
            ArgumentList = { "--switch-version", portDir, source, installed, pid.ToString() },
            WorkingDirectory = work, UseShellExecute = false, CreateNoWindow = true,
        })!;
    }

    /// Starts the downloaded copy inside its own folder with --install-update for this
    /// installation.
    public static Process StartInstall(string newDir, string portDir, int pid) =>
        Process.Start(new ProcessStartInfo(Path.Combine(newDir, "Uncharted.exe"))
        {
            ArgumentList = { "--install-update", portDir, pid.ToString() },
            WorkingDirectory = newDir, UseShellExecute = false, CreateNoWindow = true,
        })!;

    /// One timestamped line into the switch log. A failure to write is not an
    /// application's failure.
    public static void SwitchLog(string text)
    {
        try { File.AppendAllText(SwitchLogPath!, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}\n"); }
        catch { }
    }

    /// The names per folder, each list sorted ordinally, folders without names left out.
    internal static Dictionary<string, List<string>> ByFolder(params (string Folder, IEnumerable<string> Names)[] parts) =>
        parts.Select(p => (p.Folder, Names: p.Names.OrderBy(x => x, StringComparer.Ordinal).ToList()))
             .Where(p => p.Names.Count > 0).ToDictionary(p => p.Folder, p => p.Names);

    /// Whether a file or folder is there.
    internal static bool PathExists(string p) => File.Exists(p) || Directory.Exists(p);

    /// The report when the switch stopped halfway and moving back did not finish either,
    /// with the files' current names and the folders they sit in.
    public static string IncompleteMessage(SwitchIncompleteException f, string version, string target)
    {
        var lines = new List<string> { "Could not change the version, and not every file could be moved back: " + f.Cause.Message, "" };
        lines.AddRange(f.Old.Select(kv => $"Files of version {version} (the one installed before), in {kv.Key}: {string.Join(", ", kv.Value)}"));
        lines.AddRange(f.New.Select(kv => $"Files of the version you were changing to, in {kv.Key}: {string.Join(", ", kv.Value)}"));
        lines.Add("");
        lines.Add($"Nothing was deleted. To use version {version} again, move its files back into {target}.");
        return string.Join("\n", lines);
    }

    /// The whole installed version of the installation at <paramref name="target"/>,
    /// switched to the release in <paramref name="source"/>: first wait for the process
    /// that started this one to end, then move the installed version into the versions
    /// folder and put the release in its place, retrying while files are in use; a
    /// failure shows its message. Either way the application is started again. Returns
    /// 0 when the version was changed, else 1. <paramref name="message"/>,
    /// <paramref name="start"/>, <paramref name="waitForExit"/> and <paramref name="sleep"/>
    /// stand in for the window, starting a process, waiting and the wall-clock in tests.
    public static int SwitchVersion(string target, string source, string version, int waitPid,
        Action<string> message, Action<string> start, Action<int> waitForExit, Action<int>? sleep = null)
    {
        sleep ??= Thread.Sleep;
        // Nothing is touched until the process that started this one has ended.
        waitForExit(waitPid); // let the driving process go before its folder (or the file locks) are touched
        // Checked before staging, so nothing is copied while a stopped switch is unrepaired.
        if (SwitchStuck(target))
        {
            message("Could not change the version: " + StuckText);
            StartLauncher(target, start);
            return 1;
        }
        // A folder of this name from before is removed by SwitchFiles and replaced.
        var back = Path.Combine(target, "versions", BackupFolderName(version));
        Exception? fail = null;
        string? incoming = null;
        // A staging failure leaves incoming null, so the loop below never runs and the failure is
        // reported.
        try { incoming = StageRelease(source, Path.Combine(target, "versions")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { fail = ex; }
        // Up to 30 tries one second apart, about 30 s for other programs to let go of the files.
        const int Tries = 30;
        for (var attempt = 0; incoming != null && attempt < Tries; attempt++)
        {
            try
            {
                SwitchFiles(target, incoming, back);
                fail = null;
                // Only a copied source is removed. A same-drive source was renamed into place.
                if (Norm(incoming) != Norm(source)) RemoveTree(source, ignoreErrors: true);
                break;
            }
            catch (SwitchIncompleteException ex) { message(IncompleteMessage(ex, version, target)); return 1; }
            catch (UnauthorizedAccessException ex) { fail = ex; sleep(1000); }
            catch (IOException ex) when (IsInUse(ex)) { fail = ex; sleep(1000); }
            catch (IOException ex) { fail = ex; break; }
        }
        if (fail != null)
        {
            // A staging copy is removed. A same-drive source is left for another try.
            if (incoming != null && Norm(incoming) != Norm(source)) RemoveTree(incoming, ignoreErrors: true);
            message("Could not change the version: " + fail.Message);
            StartLauncher(target, start);
            return 1;
        }
        // A failed prune is only logged. The switch still counts as done.
        try { Prune(Path.Combine(target, "versions")); }
        catch (Exception ex) { SwitchLog("could not remove the older backups: " + ex.Message); }
        StartLauncher(target, start);
        return 0;
    }

    private static void StartLauncher(string target, Action<string> start)
    {
        try { start(target); }
        catch (Exception ex) { SwitchLog("could not start " + Path.Combine(target, "Uncharted.exe") + ": " + ex.Message); }
    }

    /// Whether the refused rename is another program holding a file of the installation
    /// open ("in use" as the Windows errors name it), and not some other reason the
    /// moves cannot work.
    private static bool IsInUse(IOException e)
    {
        // The low 16 bits of an HResult made from a Windows error hold that error's code.
        int err = e.HResult & 0xFFFF; // winerror.h
        return err == 5 || err == 32 || err == 33; // ERROR_ACCESS_DENIED, _SHARING_VIOLATION, _LOCK_VIOLATION
    }
}
