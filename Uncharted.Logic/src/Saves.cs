/*
 * Lists and manages one game's save slots on disk. Each slot is a folder named SAVEDATA0{g}{digit}
 * with a ".sce_sys" metadata sibling. ReadOne decrypts the checkpoint task id from a slot's
 * USR-DATA and maps it through the launcher's checkpoint table, which is cached per game. Practice
 * and overwrite copies, the active-slot marker and request files live under the
 * "<savedata>.backups" sibling. Requests are files left for another reader: a continue or undo
 * request is written there, not acted on here. Moves and imports stage copies under a temporary
 * suffix, then rename them into place so a half-copied slot never carries a real slot name.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
namespace Uncharted.Logic;

/// <summary>
/// When defaults to DateTime.MinValue; equality compares Checkpoint by value.
/// Folder is the folder the save was read from, the one a delete removes.
/// </summary>
public sealed record GameSave(int Digit, bool Playing, Checkpoint Checkpoint, string Date, string Picture, bool New = false, DateTime When = default, string Folder = "");

/// <summary>
/// Row is the checkpoint's index among its game's table rows, and -1 when the task is not in the
/// table, which also leaves Known false.
/// </summary>
public sealed record Checkpoint(uint Task, bool Known, int Row, int Number, int Chapter, string ChapterTitle, string Name);

public static class Saves
{
    /// <summary>
    /// Start of the 8-byte encrypted block; ReadCheckpoint rejects any USR-DATA shorter than
    /// TaskOffset + 8 bytes.
    /// </summary>
    const int TaskOffset = 0x09B4; // savedata/1/CAMPAIGN/USR-DATA

    /// <summary>
    /// Per-game cache of checkpoint lists filled by Tasks; the lock in Tasks guards it.
    /// </summary>
    static readonly Dictionary<int, List<Checkpoint>> tables = new();

    /// Opens for reading while the game holds the file open for writing.
    public static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// Whole file read the shared way.
    public static byte[] ReadAllShared(string path)
    {
        // Each call opens and disposes its own shared stream, so readers never hold the file
        // between calls.
        using var stream = OpenShared(path);
        using var buffer = new MemoryStream();
        // Copies the whole stream into memory and returns it as an array.
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// Text read the shared way; a writer holding the file open does not lock us out.
    public static string ReadTextShared(string path)
    {
        using var stream = OpenShared(path);
        // A byte order mark picks the encoding when present; otherwise the text is read as UTF-8.
        using var reader = new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Maps the release keys to game numbers, e.g. "u2" gives 2; any other key gives 0.
    /// </summary>
    public static int GameNumber(string key) => key switch { "u1" => 1, "u2" => 2, "u3" => 3, _ => 0 };

    /// A release's savedata directory under the user folder; null when the release is
    /// unknown or its id would lead outside savedata/1.
    public static string? SavedataDir(Paths p, JsonObject s, string game)
    {
        // Null here when GameFiles.Info finds no release for the game's configured folder.
        var info = GameFiles.Info(GameFiles.GameFolder(s, game));
        if (info == null) return null;
        string userDir = GameFiles.Str(s, "user_dir").Trim();
        // A non-blank "user_dir" setting replaces p.UserDir as the base of savedata/1.
        string root = Path.GetFullPath(Path.Combine(userDir.Length > 0 ? userDir : p.UserDir, "savedata", "1"));
        string dir = Path.GetFullPath(Path.Combine(root, info.Id));
        // The resolved folder's parent must be the root itself, compared case-insensitively. An id
        // like "..\x" resolves beside savedata/1 and "a/b" resolves one level too deep, so both
        // return null.
        if (!string.Equals(Path.GetDirectoryName(dir), root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            return null;
        return dir;
    }

    static string Backups(string savedata, int g) =>
        Path.Combine(savedata + ".backups", "u" + g);

    /// A game slot's folder name on the game's storage.
    public static string CampaignName(int g, int digit) => $"SAVEDATA0{g}{digit}";

    /// This game's checkpoint table, loaded once from the launcher's tables.
    public static List<Checkpoint> Tasks(int g)
    {
        // The lock makes concurrent first calls build the list once and share it.
        lock (tables)
        {
            if (tables.TryGetValue(g, out var done)) return done;
            // Launcher rows read as [game, task, number, chapter, chapterTitle, name]. They are
            // filtered to game g before indexing, so Row counts only this game's rows: the third
            // row for game 2 gets Row 2. The task is read as a long, then narrowed to uint.
            done = Tables.Launcher["checkpoints"]!.AsArray()
                .Where(r => (int)r![0]! == g).ToList()
                .Select((r, i) => new Checkpoint((uint)(long)r![1]!, true, i,
                    (int)r[2]!, (int)r[3]!, (string)r[4]!, (string)r[5]!))
                .ToList();
            // The cached list itself is stored and returned, so every caller shares one instance.
            return tables[g] = done;
        }
    }

    /// This game's checkpoints to choose from, without the tasks the launcher table hides.
    public static List<Checkpoint> Checkpoints(int g)
    {
        // Hidden tasks are [game, task] pairs; only this game's tasks go into the set.
        var hidden = Tables.Launcher["hidden_tasks"]!
            .AsArray().Where(h => (int)h![0]! == g).Select(h => (uint)(long)h![1]!).ToHashSet();
        // Rows whose Number is 0 or less are left out along with hidden tasks.
        return Tasks(g).Where(c => c.Number > 0 && !hidden.Contains(c.Task)).ToList();
    }

    /// The checkpoint for a task; a task not in the table gets an empty one.
    public static Checkpoint Lookup(int g, uint task) =>
        Tasks(g).FirstOrDefault(c => c.Task == task) ??
        new(task, false, -1, 0, 0, "", "");

    /// The checkpoint a save's USR-DATA holds; null when the file is missing, unreadable
    /// or too short to hold one.
    public static Checkpoint? ReadCheckpoint(int g, string saveDir)
    {
        // One 64-bit cipher block: two 32-bit halves.
        byte[] words = new byte[8];
        try
        {
            using var stream = OpenShared(Path.Combine(saveDir, "USR-DATA"));
            // Checks the length before seeking, so a short file gives null rather than a partial
            // read.
            if (stream.Length < TaskOffset + 8) return null;
            stream.Seek(TaskOffset, SeekOrigin.Begin);
            // With throwOnEndOfStream false, a short read returns a smaller count instead of
            // throwing.
            if (stream.ReadAtLeast(words, 8, false) < 8) return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        // The key schedule is built from SaveKey on first use and kept in the static key field.
        key ??= Blowfish.Schedule(SaveKey);
        // The halves are taken in the machine's byte order; after decryption only the left half is
        // used, as the task id.
        uint left = BitConverter.ToUInt32(words, 0);
        uint right = BitConverter.ToUInt32(words, 4);
        Blowfish.Decrypt(key, ref left, ref right);
        // A decrypted task missing from the table gives a Known-false checkpoint, not null.
        return Lookup(g, left);
    }

    /// <summary>
    /// Blowfish key schedule built lazily by ReadCheckpoint.
    /// </summary>
    static Blowfish.Key? key;

    /// <summary>
    /// ASCII bytes of this string are the cipher key.
    /// </summary>
    static readonly byte[] SaveKey = Encoding.ASCII.GetBytes("SAVE_KEY_PLACEHOLDER");

    /// The slot the backups' active.txt names, else the one whose USR-DATA was written last.
    public static int ActiveDigit(string savedata, int g)
    {
        try
        {
            // active.txt in the game's backups folder is consulted first; a missing file falls
            // through to the timestamp search.
            string marker = ReadTextShared(Path.Combine(Backups(savedata, g), "active.txt"));
            // Only the first whitespace-separated token counts, e.g. "3 rest" gives slot 3. Values
            // outside 0..9 and non-numbers fall through.
            if (int.TryParse(marker.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), out int d)
                && d >= 0 && d <= 9)
                return d;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // Fallback: the slot whose USR-DATA has the newest write time. The comparison is strict,
        // so a tie keeps the lower digit, and with no slots the result is 0.
        int best = 0;
        DateTime when = DateTime.MinValue;
        for (int digit = 0; digit <= 9; digit++)
        {
            string file = Path.Combine(savedata, CampaignName(g, digit), "USR-DATA");
            if (File.Exists(file) && File.GetLastWriteTimeUtc(file) > when)
                (best, when) = (digit, File.GetLastWriteTimeUtc(file));
        }
        return best;
    }

    /// Every game in this release's saves, the active slot marked.
    public static List<GameSave> Games(string savedata, int g) =>
        Read(savedata, g, ActiveDigit(savedata, g));
    static GameSave? ReadOne(string folder, int g, int d, int active)
    {
        // A slot exists only if its folder holds USR-DATA; metadata sits in the sibling
        // "<name>.sce_sys".
        string name = CampaignName(g, d);
        string gameSave = Path.Combine(folder, name);
        if (!File.Exists(Path.Combine(gameSave, "USR-DATA"))) return null;
        string meta = Path.Combine(folder, name + ".sce_sys");
        string param = Path.Combine(meta, "param.bin");
        // The save's time is param.bin's last write, USR-DATA's when there is none.
        var when = File.Exists(param) ? File.GetLastWriteTime(param)
            : File.GetLastWriteTime(Path.Combine(gameSave, "USR-DATA"));
        // The formatted date is empty without param.bin, though When still holds USR-DATA's write
        // time for sorting.
        string date = File.Exists(param) ? when.ToString("yyyy-MM-dd HH:mm") : "";
        // thumb.png is preferred over icon0.png; empty files are skipped, and the result is null
        // when neither qualifies.
        string? thumb = new[] { "thumb.png", "icon0.png" }
            .Select(n => Path.Combine(meta, n)).FirstOrDefault(f => File.Exists(f) && new FileInfo(f).Length > 0);
        // Reads the slot's checkpoint; this is null when USR-DATA cannot be read or is too short.
        var save = ReadCheckpoint(g, gameSave);
        // An unreadable checkpoint becomes task 0, unknown, Row -1. Playing marks the slot
        // matching active, and Folder records the slot folder for later deletion.
        return new(d, d == active, save ?? new Checkpoint(0, false, -1, 0, 0, "", ""), date, thumb, false, when, gameSave);
    }

    /// <summary>
    /// A missing folder gives an empty list; otherwise slots are listed in digit order 0 to 9.
    /// </summary>
    static List<GameSave> Read(string folder, int g, int active)
    {
        var list = new List<GameSave>();
        if (!Directory.Exists(folder)) return list;
        for (int d = 0; d <= 9; d++)
        {
            var one = ReadOne(folder, g, d, active);
            if (one != null) list.Add(one);
        }
        return list;
    }

    /// The most recently written game.
    public static GameSave? Latest(string savedata, int g) =>
        Games(savedata, g).OrderByDescending(s => s.When).FirstOrDefault();

    /// <summary>
    /// Practice copies use the same slot folder names as live saves, under the backups folder.
    /// </summary>
    public static string PracticeDir(string savedata, int g) =>
        Path.Combine(Backups(savedata, g), "practice");

    /// Practice saves that differ from the game in the same slot; New when that slot is empty.
    public static List<GameSave> Practice(string savedata, int g)
    {
        string practice = PracticeDir(savedata, g);
        var list = new List<GameSave>();
        // Active -1 means no practice save is marked Playing.
        foreach (var save in Read(practice, g, -1))
        {
            string live = Path.Combine(savedata, CampaignName(g, save.Digit), "USR-DATA");
            // A practice save is listed when its live slot has no USR-DATA (then New is true) or
            // the two USR-DATA files differ; byte-identical copies are hidden.
            if (!File.Exists(live) || !SameBytes(live, Path.Combine(practice, CampaignName(g, save.Digit), "USR-DATA")))
                list.Add(save with { New = !File.Exists(live) });
        }
        return list;
    }

    static bool SameBytes(string first, string second)
    {
        try
        {
            // Lengths are compared first, so files are read only when sizes match; any read error
            // counts as different.
            return new FileInfo(first).Length == new FileInfo(second).Length &&
                ReadAllShared(first).AsSpan().SequenceEqual(ReadAllShared(second));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Folder holding the copy of the slot an overwrite replaced, plus name.txt and saved.txt.
    /// </summary>
    public static string UndoDir(string savedata, int g) =>
        Path.Combine(Backups(savedata, g), "overwrite");

    /// The game an overwrite replaced, if a copy of it is kept; its date is the one saved.txt records.
    public static GameSave? Undo(string savedata, int g)
    {
        string dir = UndoDir(savedata, g);
        try
        {
            string nameFile = Path.Combine(dir, "name.txt");
            if (!File.Exists(nameFile)) return null;
            string name = ReadTextShared(nameFile).Trim();
            // Drops the last digit of slot 0's name, leaving "SAVEDATA0{g}".
            string prefix = CampaignName(g, 0)[..^1];
            // name.txt must be that prefix plus one ASCII digit. With g 1, "SAVEDATA015" gives 5,
            // while "SAVEDATA025" or "SAVEDATA01" gives -1 and so null.
            int digit = name.Length == prefix.Length + 1 && name.StartsWith(prefix) && char.IsAsciiDigit(name[^1])
                ? name[^1] - '0' : -1;
            if (digit < 0) return null;
            // The copy is read from the overwrite folder itself, never marked active.
            var save = ReadOne(dir, g, digit, -1);
            if (save == null) return null;
            string savedFile = Path.Combine(dir, "saved.txt");
            if (File.Exists(savedFile))
            {
                // Only the first line of saved.txt is used; when blank, the param.bin date stays.
                string? saved = ReadTextShared(savedFile).Split('\n').FirstOrDefault()?.Trim();
                if (!string.IsNullOrEmpty(saved)) return save with { Date = saved };
            }
            return save;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public static string RequestUndo(string savedata, int g)
    {
        // Refuses when Undo finds no usable copy, so no request is written for nothing.
        if (Undo(savedata, g) == null) throw new IOException("There is nothing to undo.");
        return WriteRequest(savedata, g, $"u{g} undo\n");
    }

    /// <summary>
    /// Per-game request file beside the backups, e.g. "pending-load-u1.txt".
    /// </summary>
    public static string RequestFile(string savedata, int g) =>
        Path.Combine(savedata + ".backups", $"pending-load-u{g}.txt");

    public static string LegacyRequestFile(string savedata) =>
        Path.Combine(savedata + ".backups", "pending-load.txt");

    /// <summary>
    /// Writes the request through Store.WriteAtomic, then removes the shared legacy file only when
    /// its text starts with "u{g} ", leaving another game's legacy request alone. The text is
    /// returned so the caller can later withdraw exactly this request.
    /// </summary>
    static string WriteRequest(string savedata, int g, string text)
    {
        Store.WriteAtomic(RequestFile(savedata, g), text);
        string legacy = LegacyRequestFile(savedata);
        try
        {
            // Read or delete errors on the legacy file are ignored; the new request is already
            // written.
            if (File.Exists(legacy) && ReadTextShared(legacy).StartsWith($"u{g} "))
                File.Delete(legacy);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return text;
    }

    /// Withdraws a request, only while it is still the one written.
    public static void CancelRequest(string savedata, int g, string request)
    {
        string file = RequestFile(savedata, g);
        try
        {
            // Deletes only on an exact text match, so a newer request written since is kept.
            if (File.Exists(file) && ReadTextShared(file) == request)
                File.Delete(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// Withdraws game g's request whatever it holds, and a legacy one for g.
    public static void CancelRequest(string savedata, int g)
    {
        // Unlike the other overload, file errors here reach the caller.
        string file = RequestFile(savedata, g);
        if (File.Exists(file)) File.Delete(file);
        string legacy = LegacyRequestFile(savedata);
        if (File.Exists(legacy) && ReadTextShared(legacy).StartsWith($"u{g} "))
            File.Delete(legacy);
    }

    /// <summary>
    /// Lowest digit where neither the slot folder nor its ".sce_sys" exists; -1 when all ten are
    /// taken.
    /// </summary>
    static int FreeDigit(string savedata, int g) =>
        Enumerable.Range(0, 10).Where(d =>
                !Directory.Exists(Path.Combine(savedata, CampaignName(g, d))) &&
                !Directory.Exists(Path.Combine(savedata, CampaignName(g, d) + ".sce_sys")))
            .DefaultIfEmpty(-1).First();

    /// Moves a practice save into the first free game slot and returns that slot.
    public static int KeepPractice(string savedata, int g, int digit)
    {
        string name = CampaignName(g, digit);
        string practice = PracticeDir(savedata, g);
        if (!File.Exists(Path.Combine(practice, name, "USR-DATA")))
            throw new IOException("That practice save is not there any more.");
        // Checked after confirming the practice save exists, so a vanished save reports that
        // first.
        int free = FreeDigit(savedata, g);
        if (free < 0) throw new IOException("There is no room for another game: delete one first.");
        string target = CampaignName(g, free);
        Directory.CreateDirectory(savedata);
        var placed = new List<string>();
        try
        {
            foreach (var suffix in new[] { "", ".sce_sys" })
            {
                string from = Path.Combine(practice, name + suffix);
                if (!Directory.Exists(from)) continue;
                // Copies go to "<target><suffix>.bbkeep" so no partial slot appears under a real
                // name; a stale staging folder is cleared first.
                string staging = Path.Combine(savedata, target + suffix + ".bbkeep");
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                CopyDir(from, staging);
                placed.Add(staging);
            }
            // Renames happen only after both copies finish; each renamed path replaces its staging
            // path so a rollback deletes the right folder.
            for (int i = 0; i < placed.Count; i++)
            {
                string moved = placed[i][..^".bbkeep".Length];
                Directory.Move(placed[i], moved);
                placed[i] = moved;
            }
        }
        catch
        {
            // Removes every staged or already renamed folder, ignoring errors, then rethrows, so a
            // failed move leaves no new slot.
            foreach (var dir in placed)
            {
                try { Directory.Delete(dir, true); } catch { }
            }
            throw;
        }
        // Drops thumb.png from the new slot's metadata, so ReadOne shows icon0.png for it; a
        // failure is ignored.
        try { File.Delete(Path.Combine(savedata, target + ".sce_sys", "thumb.png")); } catch (IOException) { }
        // The practice copy is removed only after the slot is in place; removal failures leave it
        // in the practice list.
        foreach (var suffix in new[] { "", ".sce_sys" })
        {
            try
            {
                string from = Path.Combine(practice, name + suffix);
                if (Directory.Exists(from)) Directory.Delete(from, true);
            }
            catch (IOException) { }
        }
        return free;
    }

    /// Other releases' save folders beside this one, with how many games each has that this one lacks.
    public static Dictionary<string, int> ImportSources(string savedata, int g)
    {
        // Maps each sibling release folder's name to its count of importable games; folders with
        // none are left out.
        var sources = new Dictionary<string, int>();
        string? parent = Path.GetDirectoryName(savedata);
        if (parent == null || !Directory.Exists(parent)) return sources;
        string own = Path.GetFileName(savedata);
        var have = Fingerprints(savedata, g);
        // Sorted by ordinal name; the own folder and names GameFiles.IsTitleId rejects are
        // skipped.
        foreach (var dir in Directory.GetDirectories(parent).OrderBy(x => x, StringComparer.Ordinal))
        {
            string title = Path.GetFileName(dir);
            if (title == own || !GameFiles.IsTitleId(title)) continue;
            int count = ImportCandidates(dir, g, have).Count;
            if (count > 0) sources[title] = count;
        }
        return sources;
    }

    static string? Fingerprint(string usrData)
    {
        try
        {
            // Identity of a game is the SHA-256 of its USR-DATA in hex; missing or unreadable
            // files give null.
            return File.Exists(usrData) ? Convert.ToHexString(SHA256.HashData(ReadAllShared(usrData))) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Hashes of every readable slot in this release, used to skip games already present.
    /// </summary>
    static HashSet<string> Fingerprints(string savedata, int g) =>
        Enumerable.Range(0, 10)
            .Select(d => Fingerprint(Path.Combine(savedata, CampaignName(g, d), "USR-DATA")))
            .OfType<string>().ToHashSet();

    /// <summary>
    /// Source digits whose USR-DATA is readable and whose hash this release lacks.
    /// </summary>
    static List<int> ImportCandidates(string from, int g, HashSet<string> have) =>
        Enumerable.Range(0, 10).Where(d =>
        {
            string? print = Fingerprint(Path.Combine(from, CampaignName(g, d), "USR-DATA"));
            return print != null && !have.Contains(print);
        }).ToList();

    /// Copies another release's games this one lacks into free slots: how many came over
    /// and how many found no room.
    public static (int, int) Import(string savedata, string fromTitle, int g)
    {
        string? parent = Path.GetDirectoryName(savedata);
        if (parent == null) throw new IOException("No saves folder.");
        if (!GameFiles.IsTitleId(fromTitle)) throw new IOException("Not a release's save folder: " + fromTitle);
        string source = Path.Combine(parent, fromTitle);
        // Importing from itself is refused by comparing full paths.
        if (Path.GetFullPath(source) == Path.GetFullPath(savedata))
            throw new IOException("That is this release's own folder.");
        Directory.CreateDirectory(savedata);
        int copied = 0;
        int skipped = 0;
        // Candidates and this release's hashes are computed once, before any copy.
        foreach (int digit in ImportCandidates(source, g, Fingerprints(savedata, g)))
        {
            // Re-evaluated per game, so each copy takes the next free slot. With 3 candidates and
            // one free slot the result is (1, 2).
            int free = FreeDigit(savedata, g);
            if (free < 0)
            {
                skipped++;
                continue;
            }
            var placed = new List<string>();
            try
            {
                foreach (var suffix in new[] { "", ".sce_sys" })
                {
                    string from = Path.Combine(source, CampaignName(g, digit) + suffix);
                    if (!Directory.Exists(from)) continue;
                    // Staged under ".bbimport" for the same reason as the ".bbkeep" staging in
                    // KeepPractice.
                    string staging = Path.Combine(savedata, CampaignName(g, free) + suffix + ".bbimport");
                    if (Directory.Exists(staging)) Directory.Delete(staging, true);
                    CopyDir(from, staging);
                    placed.Add(staging);
                }
                for (int i = 0; i < placed.Count; i++)
                {
                    string moved = placed[i][..^".bbimport".Length];
                    Directory.Move(placed[i], moved);
                    placed[i] = moved;
                }
            }
            catch
            {
                // Only this game's staged or moved folders are removed; games copied earlier in
                // the loop stay, and the rethrow ends the import.
                foreach (var dir in placed)
                {
                    try { Directory.Delete(dir, true); } catch { }
                }
                throw;
            }
            copied++;
        }
        return (copied, skipped);
    }

    /// <summary>
    /// Recursive copy; File.Copy does not overwrite, so an existing file in the target throws.
    /// </summary>
    static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
        {
            string copy = Path.Combine(to, Path.GetFileName(file));
            File.Copy(file, copy);
            // Each copied file is reopened and flushed with Flush(true) to push it to disk before
            // the staging folder is renamed.
            using var stream = new FileStream(copy, FileMode.Open, FileAccess.Write, FileShare.Read);
            stream.Flush(true);
        }
        foreach (var dir in Directory.GetDirectories(from))
            CopyDir(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    /// Moves a practice save into the user's savedata-deleted folder and returns where it went.
    public static string DeletePractice(string savedata, string userDir, int g, int digit)
    {
        // The name comes from the digit, so the bin entry keeps the slot folder name.
        string name = CampaignName(g, digit);
        string practice = Path.Combine(PracticeDir(savedata, g), name);
        if (!Directory.Exists(practice)) throw new IOException("That practice save is not there any more.");
        // Bin folder under userDir/savedata-deleted/1/<release folder name>, stamped with local
        // time to the second.
        string bin = Path.Combine(userDir, "savedata-deleted", "1", Path.GetFileName(savedata),
            $"practice-{name}-{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(bin);
        // The slot folder moves first, then its metadata.
        Directory.Move(practice, Path.Combine(bin, name));
        try
        {
            if (Directory.Exists(practice + ".sce_sys"))
                Directory.Move(practice + ".sce_sys", Path.Combine(bin, name + ".sce_sys"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            try
            {
                // If the metadata move fails, the slot folder is moved back and the empty bin
                // removed, best effort, before rethrowing.
                Directory.Move(Path.Combine(bin, name), practice);
                Directory.Delete(bin);
            }
            catch (Exception) { }
            throw;
        }
        return bin;
    }

    /// <summary>
    /// Needs the slot's USR-DATA; the request line reads e.g. "u1 continue SAVEDATA013".
    /// </summary>
    public static string RequestContinue(string savedata, int g, int digit)
    {
        if (!File.Exists(Path.Combine(savedata, CampaignName(g, digit), "USR-DATA")))
            throw new IOException("That game is not there any more.");
        return WriteRequest(savedata, g, $"u{g} continue {CampaignName(g, digit)}\n");
    }

    /// Moves a game, with its automatic backup, into the user's savedata-deleted folder
    /// and returns where it went; the active game is refused.
    public static string Delete(string savedata, string userDir, int g, int digit)
    {
        // The slot ActiveDigit picks, by marker or newest write, cannot be deleted.
        if (digit == ActiveDigit(savedata, g)) throw new IOException("The game you are playing is not deleted.");
        string name = CampaignName(g, digit);
        string game = Path.Combine(savedata, name);
        if (!Directory.Exists(game)) throw new IOException("That game is not there any more.");
        // Same bin layout as DeletePractice, without the "practice-" prefix.
        string bin = Path.Combine(userDir, "savedata-deleted", "1", Path.GetFileName(savedata),
            $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(bin);
        Directory.Move(game, Path.Combine(bin, name));
        string meta = game + ".sce_sys";
        try
        {
            if (Directory.Exists(meta))
                Directory.Move(meta, Path.Combine(bin, name + ".sce_sys"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Rolls the slot folder back if its metadata cannot follow, then rethrows.
            try
            {
                Directory.Move(Path.Combine(bin, name), game);
                Directory.Delete(bin);
            }
            catch (Exception) { }
            throw;
        }
        // The slot's automatic backup under "<savedata>.backups/auto/<name>" goes into the bin as
        // "backup"; failing to move it does not undo the delete.
        string backup = Path.Combine(savedata + ".backups", "auto", name);
        if (Directory.Exists(backup))
        {
            try { Directory.Move(backup, Path.Combine(bin, "backup")); } catch (IOException) { }
        }
        return bin;
    }

    /// Deletes a listed save for good: its folder (GameSave.Folder) and ".sce_sys" sibling, and
    /// for the Undo copy the name.txt and saved.txt beside it. Only this release's saves and
    /// their backups can be reached.
    public static void DeleteSaveParts(string savedata, string folder)
    {
        // Resolves relative parts first so ".." cannot step out of the allowed roots.
        string full = Path.GetFullPath(folder);
        // The path must lie strictly inside savedata or its ".backups" sibling. The separator is
        // appended so a folder like "<savedata>2" or a root itself does not pass.
        if (!new[] { savedata, savedata + ".backups" }.Any(root => full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar)))
            throw new IOException("That save is not in this game's saves folder.");
        // Recursive delete of the slot folder; it throws if the folder is gone.
        Directory.Delete(full, true);
        if (Directory.Exists(full + ".sce_sys")) Directory.Delete(full + ".sce_sys", true);
        string parent = Path.GetDirectoryName(full)!;
        // A parent named "overwrite" marks the Undo copy; removing name.txt makes Undo return null
        // afterwards.
        if (Path.GetFileName(parent) == "overwrite")
            foreach (var note in new[] { "name.txt", "saved.txt" })
                if (File.Exists(Path.Combine(parent, note))) File.Delete(Path.Combine(parent, note));
    }
}
