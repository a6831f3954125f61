using System.IO;
using System.Text.Json.Nodes;

namespace Uncharted.Logic;

public static partial class Versions
{
    /// An unpacked release for the installation. On the versions folder's own drive
    /// the release folder is returned as it is, to be renamed into place by the caller;
    /// from another drive it is copied into the staging folder, leaving out the names
    /// that belong to the installation (SwitchKeep).
    public static string StageRelease(string source, string versionsDir)
    {
        // Created first because SameDrive answers false for a folder that does not exist.
        Directory.CreateDirectory(versionsDir);
        // On the same drive the source is used as it is. SwitchKeep names in it are skipped by
        // SwitchFiles instead of being left out of a copy.
        if (!ForceStageCopy && SameDrive(source, versionsDir)) return source;
        var incoming = Path.Combine(versionsDir, IncomingDir);
        // A staging folder left from an earlier try is cleared before copying.
        RemoveTree(incoming, ignoreErrors: true);
        try
        {
            Directory.CreateDirectory(incoming);
            var keep = SwitchKeep;
            foreach (var p in Directory.EnumerateFileSystemEntries(source))
            {
                var name = Path.GetFileName(p);
                if (keep.Contains(name)) continue;
                if (Directory.Exists(p)) CopyTree(p, Path.Combine(incoming, name));
                else CopyFile(p, Path.Combine(incoming, name));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A half-made copy is removed before the error passes on.
            RemoveTree(incoming, ignoreErrors: true);
            throw;
        }
        return incoming;
    }

    /// Copies one file over any that is there, keeping its write time.
    public static Action<string, string> CopyFile = (f, dst) =>
    {
        File.Copy(f, dst, true);
        // A write time that cannot be set is ignored. The copy itself stands.
        try { File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(f)); } catch { }
    };

    /// Stamps a kept old version with the time it was set aside.
    public static Action<string> TouchBackup = b => Directory.SetLastWriteTimeUtc(b, DateTime.UtcNow);

    /// Clears out the versions folder after a switch (PruneBackups with its default).
    public static Action<string> Prune = v => PruneBackups(v);

    /// Moves a file or folder to a new name on the same drive; it never overwrites and
    /// never copies across drives.
    public static Action<string, string> Rename = (s, d) =>
    {
        if (Directory.Exists(s))
        {
            // Checked against the destination's parent folder, because the destination does not
            // exist yet and SameDrive answers false for missing paths.
            if (!SameDrive(s, Path.GetDirectoryName(Path.GetFullPath(d))!))
                throw new IOException(s + " is on another drive than " + d);
            Directory.Move(s, d);
            return;
        }
        if (!File.Exists(s))
            throw new FileNotFoundException("not found", s);
        // A folder of that name blocks the move as well as a file.
        if (File.Exists(d) || Directory.Exists(d))
            throw new IOException(d + " exists");
        // Without this check, File.Move across drives would copy and delete instead of renaming.
        if (!SameDrive(s, Path.GetDirectoryName(Path.GetFullPath(d))!))
            throw new IOException(s + " is on another drive than " + d);
        File.Move(s, d);
    };

    /// Copies a folder tree file by file through CopyFile.
    public static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Folders are made first so that empty ones are copied too.
        foreach (var d in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var dst = Path.Combine(to, Path.GetRelativePath(from, f));
            CopyFile(f, dst);
        }
    }

    /// Retries one rename: another program may have a file in either folder open.
    /// True once it is done.
    public static bool RenameRetried(string source, string destination, int tries = 5)
    {
        // By default 5 tries with 200 ms between them, about 0.8 s of waiting. There is no pause
        // after the last try.
        for (var i = 0; i < tries; i++)
        {
            try { Rename(source, destination); return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (i + 1 < tries) Thread.Sleep(200);
            }
        }
        return false;
    }

    /// A name's place in the order of a switch: Uncharted.exe last, and
    /// UnchartedLauncher.exe just before it when leaving but first when arriving.
    internal static int MoveRank(string n, bool leavingList) =>
        n == "Uncharted.exe" ? 2 : n == "UnchartedLauncher.exe" ? (leavingList ? 1 : -1) : 0;

    /// Moves the program files of <paramref name="target"/> into
    /// <paramref name="backup"/> and the release in <paramref name="source"/> into
    /// <paramref name="target"/>, in MoveRank order and under a journal. A move that
    /// fails puts back what was moved and throws again; what cannot be put back is
    /// reported as SwitchIncompleteException.
    public static void SwitchFiles(string target, string source, string backup)
    {
        Comparer<string> Order(bool leavingList) => Comparer<string>.Create((a, b) =>
        {
            var pa = MoveRank(a, leavingList);
            var pb = MoveRank(b, leavingList);
            if (pa != pb) return pa.CompareTo(pb);
            // Equal ranks fall back to ordinal order, so the same folders always give the same
            // order as recorded in the journal.
            return string.CompareOrdinal(a, b);
        });
        if (SwitchStuck(target))
            throw new IOException(StuckText);
        if (Norm(source) == Norm(backup))
            throw new IOException(source + " is the folder the installed version would be kept in");
        if (!IsWholeRelease(source))
        {
            // Lists the required names present neither as file nor folder. When all are present,
            // Uncharted.exe is the one that failed the check.
            var missing = WholeRelease.Where(n => !File.Exists(Path.Combine(source, n)) && !Directory.Exists(Path.Combine(source, n))).ToList();
            throw new IOException((missing.Count > 0 ? string.Join(", ", missing) : "Uncharted.exe") + " is missing from " + source);
        }
        var keep = SwitchKeep;
        var incoming = Directory.EnumerateFileSystemEntries(source).Select(Path.GetFileName).Cast<string>().Where(n => !keep.Contains(n)).ToList();
        incoming.Sort(Order(false));
        // Every name the release brings is also moved out of the installation if present there.
        // Rename never overwrites, so each arriving name needs a free place.
        var leaving = ProgramFiles.Concat(incoming).Distinct()
            .Where(n => !keep.Contains(n) && (File.Exists(Path.Combine(target, n)) || Directory.Exists(Path.Combine(target, n)))).ToList();
        leaving.Sort(Order(true));
        // This runs before the journal is written. A failure here throws with nothing moved.
        if (Directory.Exists(backup)) RemoveTree(backup); // it holds a removed one, not the one being kept
        Directory.CreateDirectory(backup);
        var moved = new List<string>();   // leaving, now in backup: its current place
        var arrived = new List<string>(); // incoming, now in target: its current place
        // The journal records the whole plan before the first rename. Progress is read back from
        // the disk, not from the journal.
        WriteJournal(target, source, backup, leaving, incoming);
        try
        {
            foreach (var n in leaving) { Rename(Path.Combine(target, n), Path.Combine(backup, n)); moved.Add(n); }
            foreach (var n in incoming) { Rename(Path.Combine(source, n), Path.Combine(target, n)); arrived.Add(n); }
            DeleteJournal(target); // the folders under the new names are complete and put in their places
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // When rollback throws SwitchIncompleteException, the line below is skipped and the
            // journal stays, so later switches refuse until RepairInterrupted.
            SwitchFilesRollback(target, source, backup, leaving, incoming, moved, arrived, ex);
            DeleteJournal(target);
            throw;
        }
        // The kept old version is stamped with the time it was set aside, which is
        // what VersionBackups sorts by: a rename keeps the folder's old write time.
        try { TouchBackup(backup); }
        catch (Exception ex) { SwitchLog("could not set the time of " + backup + ": " + ex.Message); }
        // Directory.Delete without recursion removes only an empty folder. A source still holding
        // SwitchKeep names stays.
        try { Directory.Delete(source); } catch { } // the now empty staging folder
    }

    /// Puts back what a failed switch had moved, each retried like the moves are. A
    /// blocked one is never overwritten or renamed over; what no retry can take is
    /// reported by name with where it sits.
    private static void SwitchFilesRollback(string target, string source, string backup, List<string> leaving,
        List<string> incoming, List<string> moved, List<string> arrived, Exception failure)
    {
        // Arrived names leave first, last one first, so that their names in the installation are
        // free before the old ones come back.
        var newStuck = arrived.AsEnumerable().Reverse().Where(n => !RenameRetried(Path.Combine(target, n), Path.Combine(source, n))).ToList();
        var oldStuck = moved.AsEnumerable().Reverse().Where(n => !RenameRetried(Path.Combine(backup, n), Path.Combine(target, n))).ToList();
        if (newStuck.Count > 0 || oldStuck.Count > 0)
            throw new SwitchIncompleteException(failure,
                ByFolder((target, leaving.Where(n => !oldStuck.Contains(n))), (backup, oldStuck)),
                ByFolder((target, newStuck), (source, incoming.Where(n => !newStuck.Contains(n)))));
        // Everything in place again: the emptied backup folder goes
        try { Directory.Delete(backup); } catch { }
    }
}
