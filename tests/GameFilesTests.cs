/*
 * Exercises the logic library's readers of game files and the port's user folders on hand-built
 * inputs. It covers param.sfo parsing, the choice of game code and shader index, the prepared
 * marker and cache clearing, trophy files and unlock lists, the encrypted checkpoint in USR-DATA,
 * a BC4 block, and deleting saves through the backend. The static builders Sfo, Trp and UsrData
 * lay out those binary formats byte by byte. Game, Put, Dir and Port make the folders under a
 * temporary root that Dispose removes.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Uncharted.Launcher;
using Uncharted.Logic;

/// GameFiles.IndexDir is static and every Paths sets it: the classes that make one run one at a time.
[Collection("GameFiles")]
public sealed class GameFilesTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("gamefiles").FullName;
    /// <summary>
    /// Any failure to delete is ignored.
    /// </summary>
    public void Dispose() { try { Directory.Delete(root, true); } catch { } }

    /// <summary>
    /// Creates the folder and its parents, then returns its full path.
    /// </summary>
    string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine([root, .. parts])).FullName;
    string Put(string text, params string[] parts) => Put(Encoding.UTF8.GetBytes(text), parts);
    /// <summary>
    /// Creates the parent folders, writes the bytes and returns the file's full path.
    /// </summary>
    string Put(byte[] bytes, params string[] parts)
    {
        string file = Path.Combine([root, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, bytes);
        return file;
    }

    /// A PS4 param.sfo: text entries whose data area is longer than the text.
    static byte[] Sfo(params string[] kv)
    {
        // kv alternates keys and values, so n is the number of pairs.
        int n = kv.Length / 2;
        // The keys are joined with a NUL after each one.
        byte[] keys = Encoding.ASCII.GetBytes(string.Concat(kv.Where((_, i) => i % 2 == 0).Select(k => k + "\0")));
        var w = new BinaryWriter(new MemoryStream());
        // Header fields: a magic, a version, the key table offset, the data table offset and the
        // count. The header is 20 bytes and each entry 16, so with three pairs the keys start at
        // 68.
        w.Write(0x46535000); w.Write(0x101); w.Write(20 + 16 * n); w.Write(20 + 16 * n + keys.Length); w.Write(n);
        var data = new MemoryStream();
        // k walks the key table: each key's offset is the sum of the earlier keys' lengths plus
        // their NULs, so for APP_VER, TITLE and TITLE_ID the offsets are 0, 8 and 14.
        for (int i = 0, k = 0; i < n; k += kv[2 * i].Length + 1, i++)
        {
            byte[] v = Encoding.UTF8.GetBytes(kv[2 * i + 1] + "\0");
            // Entry fields: key offset, format, used length including the NUL, room four bytes
            // larger, and data offset.
            w.Write((ushort)k); w.Write((ushort)0x204); w.Write(v.Length); w.Write(v.Length + 4); w.Write((int)data.Length);
            // Four zero bytes after each value make up the room the entry declares.
            data.Write(v); data.Write(new byte[4]);
        }
        w.Write(keys); w.Write(data.ToArray());
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    /// A first-game folder: executable, data folder, param.sfo.
    string Game(string exe = "exe")
    {
        // The executable's text is a parameter, so its sha1 can differ between calls.
        Put(exe, "game", "eboot.bin");
        Dir("game", "u1data");
        Put(Sfo("APP_VER", "01.00", "TITLE", "Drake’s Fortune", "TITLE_ID", "CUSA00001"), "game", "sce_sys", "param.sfo");
        return Path.Combine(root, "game");
    }

    /// <summary>
    /// env alternates names and values, so Port("A", "1") gives {A=1}. Every call reuses the same
    /// port folder.
    /// </summary>
    Paths Port(params string[] env) =>
        new(Dir("port"), Enumerable.Range(0, env.Length / 2).ToDictionary(i => env[2 * i], i => env[2 * i + 1]));

    [Fact]
    public void InfoReadsParamSfo()
    {
        // Info returns null both for a folder without param.sfo and for an empty path.
        Assert.Equal(new GameInfo("CUSA00001", "01.00", "Drake’s Fortune"), GameFiles.Info(Game()));
        Assert.Null(GameFiles.Info(Dir("empty")));
        Assert.Null(GameFiles.Info(""));
    }

    // index: which locations file the port has ("code" shipped, "sha1" scanned, null none).
    [Theory]
    [InlineData(true, "code", false, "", "(game code K1); shader locations u1_K1_locations.txt")]
    [InlineData(true, "sha1", false, "", "(game code K1); shader locations u1_{sha1}_locations.txt")]
    [InlineData(true, null, false, "01.00", "(game code K1); shader preparation off")]
    [InlineData(true, null, true, "", "(game code K1); no shipped shader index: the game files are scanned once")]
    [InlineData(false, null, true, "01.00", "(game code unknown, executable eboot.bin sha1 {sha1}); shader preparation off")]
    public void GameCodeDecidesShaderIndex(bool known, string? index, bool scan, string unsupported, string header)
    {
        // game_dir names eboot.bin itself. The executable's text is known+index, for example
        // "Truecode", "True" or "False", so each row hashes differently.
        var s = new JsonObject { ["game_dir"] = Path.Combine(Game(known + index), "eboot.bin"), ["prep_unknown_versions"] = scan };
        string sha1 = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(known + index)));
        // When known is true, game_codes.json maps that sha1 to K1; otherwise its only key is "0",
        // which no hash matches.
        Put(new JsonObject { [known ? sha1 : "0"] = "K1" }.ToJsonString(), "port", "shaders", "game_codes.json");
        Put("", "port", "shaders", "u1_keys.txt");
        // The locations file is named either by the code or by the sha1, as the index column says.
        if (index != null) Put("", "port", "shaders", $"u1_{(index == "code" ? "K1" : sha1)}_locations.txt");
        var p = Port();
        // The version 01.00 in the header comes from APP_VER; the rest of the line depends on the
        // row.
        Assert.Contains("Game: CUSA00001 version 01.00 " + header.Replace("{sha1}", sha1), GameEnv.LogHeader(p, s, "1.0", "u1"));
        // UnsupportedVersion returns the APP_VER text in the rows where preparation is off, and an
        // empty string otherwise.
        Assert.Equal(unsupported, GameFiles.UnsupportedVersion(s, "u1"));
        Assert.Equal(known && index == null, GameFiles.KnownCodeWithoutIndex(s, "u1"));
    }

    [Fact]
    public void PreparedFollowsMarkerAndClearCache()
    {
        var p = Port();
        var s = new JsonObject();
        // With no u1_keys.txt in the port's shaders the answer is null. Once the file exists, it
        // is false until the u1.prepared marker is in user/cache.
        Assert.Null(Shaders.Prepared(p, s, "u1"));
        Put("", "port", "shaders", "u1_keys.txt");
        Assert.False(Shaders.Prepared(p, s, "u1"));
        Put("", "port", "user", "cache", "u1.prepared");
        Put("", "port", "user", "cache", "sub", "blob");
        Assert.True(Shaders.Prepared(p, s, "u1"));
        // ClearCache removes the cache folder with everything in it, after which the port's user
        // folder holds nothing.
        Shaders.ClearCache(p);
        Assert.False(Shaders.Prepared(p, s, "u1"));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "port", "user")));
        // user_dir moves the saves, not the cache; BB_GPU_CACHE_DIR does, from extra_env first.
        Put("", "mine", "cache", "u1.prepared");
        s["user_dir"] = Path.Combine(root, "mine");
        Assert.False(Shaders.Prepared(p, s, "u1"));
        Assert.True(Shaders.Prepared(Port("BB_GPU_CACHE_DIR", Dir("mine", "cache")), s, "u1"));
        s["extra_env"] = "BB_GPU_CACHE_DIR=" + Dir("gpu");
        // extra_env's BB_GPU_CACHE_DIR points at an empty gpu folder and takes precedence over the
        // Paths environment, so the answer is false again.
        Assert.False(Shaders.Prepared(Port("BB_GPU_CACHE_DIR", Dir("mine", "cache")), s, "u1"));
    }

    /// A TRP: big-endian header, 64-byte entries from 0x60, the files after them.
    static byte[] Trp(params (string Name, string Text)[] files)
    {
        // Data starts after the 0x60 header and one 64-byte entry per file: with two files, the
        // first one's data starts at 0x60 + 0x80 = 0xE0.
        int at = 0x60 + 0x40 * files.Length;
        var d = new byte[at + files.Sum(f => f.Text.Length)];
        // Header fields, all big-endian: a magic at 0, the entry count at 0x10 and the entry size
        // 0x40 at 0x14.
        BinaryPrimitives.WriteUInt32BigEndian(d, 0xDCA24D00);
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(0x10), files.Length);
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(0x14), 0x40);
        for (int i = 0; i < files.Length; i++)
        {
            var e = d.AsSpan(0x60 + 0x40 * i);
            // Each entry holds the name from byte 0, then the file's 64-bit offset at 32 and its
            // size at 40.
            Encoding.ASCII.GetBytes(files[i].Name).CopyTo(e);
            BinaryPrimitives.WriteInt64BigEndian(e[32..], at);
            BinaryPrimitives.WriteInt64BigEndian(e[40..], files[i].Text.Length);
            // at advances by the bytes written, so the files follow each other with no gap. ASCII
            // writes one byte per character, which matches the Sum used to size the array.
            at += Encoding.ASCII.GetBytes(files[i].Text, d.AsSpan(at));
        }
        return d;
    }

    [Fact]
    public void TrophiesLoadTrpAndUnlocks()
    {
        // The SFM text declares two trophies: 000 visible of type P, and 001 hidden of type G.
        const string sfm = "<!--Sce-Np-Trophy-Signature: x--><?xml version=\"1.0\"?><trophyconf version=\"1.1\">" +
            "<npcommid>NPWR00001_00</npcommid><title-name>Drake</title-name><title-detail>All</title-detail>" +
            "<trophy id=\"000\" hidden=\"no\" ttype=\"P\"><name>All</name><detail>Every one</detail></trophy>" +
            "<trophy id=\"001\" hidden=\"yes\" ttype=\"G\"><name>Hid</name><detail>Secret</detail></trophy></trophyconf>";
        Put(Trp(("TROP.SFM", sfm), ("TROP001.PNG", "png")), "game", "sce_sys", "trophy", "trophy01.trp");
        // The second file holds only a TROP.ESFM entry.
        Put(Trp(("TROP.ESFM", "sealed")), "game", "sce_sys", "trophy", "trophy02.trp");
        var s = new JsonObject { ["game_dir"] = Path.Combine(root, "game") };
        var p = Port();
        var set = Trophies.Load(p, s, "u2")!;
        // Folder is the cache folder for this game, and the TROP001.PNG bytes from the TRP are
        // copied there.
        Assert.Equal(("NPWR00001_00", "Drake", "All", Trophies.CacheFolder(p, "u2")), (set.NpCommId, set.Title, set.Detail, set.Folder));
        // The ids parse from 000 and 001, and hidden yes becomes true.
        Assert.Equal(new List<Trophy> { new(0, "P", false, "All", "Every one"), new(1, "G", true, "Hid", "Secret") }, set.Trophies);
        Assert.Equal("png", File.ReadAllText(Path.Combine(set.Folder, "TROP001.PNG")));
        // Here only u2 yields a set; u3 and u1 both give null.
        Assert.Null(Trophies.Load(p, s, "u3"));
        Assert.Null(Trophies.Load(p, s, "u1"));

        // With no unlock file the result is an empty map.
        Assert.Empty(Trophies.Unlocks(Path.Combine(root, "user"), "NPWR00001_00"));
        // Each line holds an id and a number. The line ending in CRLF still parses, and the broken
        // line is skipped.
        Put("1 1767225600\r\nbroken\n0 5\n", "user", "trophies", "NPWR00001_00.txt");
        Assert.Equal(new Dictionary<int, long> { [1] = 1767225600, [0] = 5 }, Trophies.Unlocks(Path.Combine(root, "user"), "NPWR00001_00"));
    }

    /// USR-DATA as the game writes it: the task id block encrypted under the save key, its
    /// halves stored little-endian at 0x9B4.
    static byte[] UsrData(uint task)
    {
        var engine = new BlowfishEngine();
        engine.Init(true, new KeyParameter(Encoding.ASCII.GetBytes("SAVE_KEY_PLACEHOLDER")));
        var block = new byte[8];
        // The task fills the block's first four bytes big-endian; the other four stay zero.
        BinaryPrimitives.WriteUInt32BigEndian(block, task);
        // One Blowfish block, encrypted in place.
        engine.ProcessBlock(block, 0, block, 0);
        var d = new byte[0x9BC];
        // Each encrypted half is read big-endian and stored little-endian, so its bytes are
        // reversed in the file. The second half ends at 0x9B8 + 4 = 0x9BC, the file's end.
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(0x9B4), BinaryPrimitives.ReadUInt32BigEndian(block));
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(0x9B8), BinaryPrimitives.ReadUInt32BigEndian(block.AsSpan(4)));
        return d;
    }

    [Fact]
    public void ReadCheckpointDecryptsTask()
    {
        // Game 1's second checkpoint, chapter 2, is written and must come back whole.
        var want = Saves.Checkpoints(1)[1];
        Put(UsrData(want.Task), "save", "USR-DATA");
        Assert.Equal(want, Saves.ReadCheckpoint(1, Path.Combine(root, "save")));
    }

    // Pixels 0-3 (the block's top row, the picture's bottom row) use indices 1, 2, 6 and 7, the
    // rest index 0.
    [Theory]
    [InlineData(200, 60, new byte[] { 60, 180, 100, 80 })]
    [InlineData(60, 200, new byte[] { 200, 88, 0, 255 })]
    public void Bc4Block(byte v0, byte v1, byte[] want)
    {
        var data = new byte[8];
        // From bit 16 onward the block holds 3-bit indices, pixel i at bits 3i, so pixels 0-3 get
        // 1, 2, 6 and 7 and the rest get 0. Bits 8-15 hold v1 and bits 0-7 hold v0.
        BinaryPrimitives.WriteUInt64LittleEndian(data, (1 | 2 << 3 | 6 << 6 | 7 << 9) << 16 | (ulong)v1 << 8 | v0);
        // A 4 by 4 texture made of one block.
        byte[] rgba = GameArt.Decode(new GameArt.Texture("t", 80, 4, 4, data));
        // rgba[48..] is the last 16 bytes, the fourth output row, each pixel grey with alpha 255.
        // With v0 200 above v1 60 the palette has eight steps: index 2 is (6·200+60)/7 = 180,
        // index 6 is (2·200+5·60)/7 = 100, and index 7 is (200+6·60)/7 = 80. With v0 60 not above
        // 200 it has six steps: index 2 is (4·60+200)/5 = 88, and indices 6 and 7 are 0 and 255.
        Assert.Equal(want.SelectMany(v => new byte[] { v, v, v, 255 }), rgba[48..]);
        // The first output pixel comes from the block's bottom row, which uses index 0, so it
        // equals v0.
        Assert.Equal(new byte[] { v0, v0, v0, 255 }, rgba[..4]);
    }

    [Fact]
    public void SavesDeleteRemovesEachKind()
    {
        // The game folder's param.sfo gives the title id CUSA00001, which names the save folder.
        Game();
        string saves = Path.Combine("port", "user", "savedata", "1", "CUSA00001"), backups = saves + ".backups";
        // Slots SAVEDATA010 and SAVEDATA011, and 011 also gets a .sce_sys sibling.
        foreach (var d in new[] { "0", "1" }) Put("", saves, "SAVEDATA01" + d, "USR-DATA");
        Put("", saves, "SAVEDATA011.sce_sys", "param.bin");
        Put("0", backups, "u1", "active.txt");
        // The backups hold the pending request for slot 010, a practice save 012, and an overwrite
        // copy 013 with its name.txt and saved.txt.
        string request = Put("u1 continue SAVEDATA010\n", backups, "pending-load-u1.txt");
        Put("", backups, "u1", "practice", "SAVEDATA012", "USR-DATA");
        Put("", backups, "u1", "overwrite", "SAVEDATA013", "USR-DATA");
        Put("SAVEDATA013", backups, "u1", "overwrite", "name.txt");
        Put("2025-01-01", backups, "u1", "overwrite", "saved.txt");
        Put(new JsonObject { ["game_dir"] = Path.Combine(root, "game"), ["check_updates"] = false }.ToJsonString(),
            "port", "launcher_settings.json");
        var host = new RecordingHost();
        var backend = new Backend(host, new Content(), Port("APPDATA", Dir("appdata")), Dir("data"));
        void Delete(string kind, int digit, params string[] gone)
        {
            // kind and digit pick the slot: game 1 is SAVEDATA011, practice 2 is SAVEDATA012 and
            // undo 3 is SAVEDATA013.
            backend.OnMessage(new JsonObject { ["t"] = "cmd", ["c"] = "saves.delete", ["game"] = "u1", ["kind"] = kind, ["digit"] = digit }.ToJsonString(), []);
            // Each delete is confirmed by a gold toast before its paths are checked.
            host.Wait("toast", m => (string?)m["kind"] == "gold");
            Assert.All(gone, g => Assert.False(Path.Exists(Path.Combine(root, g))));
        }
        Delete("game", 1, Path.Combine(saves, "SAVEDATA011"), Path.Combine(saves, "SAVEDATA011.sce_sys"));
        // Deleting slot 011 leaves the request alone, since it names 010.
        Assert.True(File.Exists(request));
        Delete("practice", 2, Path.Combine(backups, "u1", "practice", "SAVEDATA012"));
        Delete("undo", 3, Path.Combine(backups, "u1", "overwrite", "SAVEDATA013"), Path.Combine(backups, "u1", "overwrite", "name.txt"),
            Path.Combine(backups, "u1", "overwrite", "saved.txt"));
        // Deleting slot 010 also removes the request that would have loaded it.
        Delete("game", 0, Path.Combine(saves, "SAVEDATA010"), request);

        Dir("elsewhere");
        // DeleteSaveParts throws IOException for a folder that is not part of the given saves
        // folder, and leaves that folder in place.
        Assert.Throws<IOException>(() => Saves.DeleteSaveParts(Path.Combine(root, saves), Path.Combine(root, "elsewhere")));
        Assert.True(Directory.Exists(Path.Combine(root, "elsewhere")));
    }
}
