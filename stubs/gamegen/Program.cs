// Stand-in maker for what this machine does not have: the console game folder the port runs,
// the saves the port keeps for it, and the port's releases on GitHub. Usage:
//   dotnet run --project stubs/gamegen -- /tmp/uc
// writes /tmp/uc/game (a game folder), /tmp/uc/user (its saves folder: user_dir) and
// /tmp/uc/releases (what stubs/github serves). Every byte is made here; the formats are the
// ones the launcher reads (PS4 SFO and TRP, the menu.pak texture records, XVAG with ATRAC9).
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

string root = Path.GetFullPath(args.Length > 0 ? args[0] : "uc");
string stubs = Path.GetDirectoryName(Path.GetDirectoryName(Source())!)!;
string game = Path.Combine(root, "game"), user = Path.Combine(root, "user"), releases = Path.Combine(root, "releases");
const string TitleId = "CUSA00001";
string[] titles = ["Uncharted: Drake's Fortune", "Uncharted 2: Among Thieves", "Uncharted 3: Drake's Deception"];
string[] exes = ["eboot.bin", "big2-ps4_Shipping.elf", "big3-ps4_Shipping.elf"];
(int R, int G, int B)[] hues = [(70, 150, 95), (70, 110, 180), (200, 140, 60)];

// The game folder: executables with fixed bytes (stubs/port/shaders/game_codes.json lists the
// sha1 of u1's and u2's), data folders with their languages, sce_sys.
for (int g = 1; g <= 3; g++)
{
    Write(Path.Combine(game, exes[g - 1]), Encoding.ASCII.GetBytes($"\u007FELF stand-in executable of u{g}\n"));
    string main = Path.Combine(game, $"u{g}data", "build", "main");
    foreach (string code in new[] { "en", "fr", "de" }) Directory.CreateDirectory(Path.Combine(main, "text", code));
    foreach (string code in new[] { "en", "fr" }) Directory.CreateDirectory(Path.Combine(main, "sound1", "speech", code));
    Write(Path.Combine(game, "sce_sys", "trophy", $"trophy0{g - 1}.trp"), Trp(g, titles[g - 1], hues[g - 1]));
}
Write(Path.Combine(game, "sce_sys", "param.sfo"),
    Sfo(("APP_VER", "01.00"), ("CATEGORY", "gd"), ("TITLE", "Uncharted stand-in collection"), ("TITLE_ID", TitleId)));
Write(Path.Combine(game, "sce_sys", "icon0.png"), Png(512, 512, (x, y) => (40 + y / 8, 30 + y / 10, 20 + x / 16)));
Write(Path.Combine(game, "u1data", "build", "main", "pak19", "ps4", "menu.pak"), MenuPak());
Write(Path.Combine(game, "u1data", "build", "main", "sound1", "music", "837_UCCMenuEdit.xvag"), Xvag(2));

// The saves: campaign games, a practice save in a free slot, an Undo copy, unlocked trophies.
var blowfish = new BlowfishEngine();
blowfish.Init(true, new KeyParameter(Encoding.ASCII.GetBytes("SAVE_KEY_PLACEHOLDER")));
string savedata = Path.Combine(user, "savedata", "1", TitleId);
string backups = savedata + ".backups";
DateTime now = DateTime.Now;
Save(savedata, 1, 0, 3, now.AddHours(-30));
Save(savedata, 1, 1, 7, now.AddHours(-2));
Save(savedata, 2, 0, 2, now.AddDays(-3));
Save(savedata, 3, 0, 5, now.AddDays(-5));
Save(Path.Combine(backups, "u1", "practice"), 1, 2, 10, now.AddHours(-1));
string undo = Path.Combine(backups, "u1", "overwrite");
Save(undo, 1, 0, 2, now.AddDays(-2));
Write(Path.Combine(undo, "name.txt"), Encoding.ASCII.GetBytes("SAVEDATA010\n"));
Write(Path.Combine(undo, "saved.txt"), Encoding.ASCII.GetBytes(now.AddDays(-2).ToString("yyyy-MM-dd HH:mm") + "\n"));
long unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
Write(Path.Combine(user, "trophies", "NPWR00001_00.txt"), Encoding.ASCII.GetBytes($"1 {unix - 86400}\n2 {unix - 3600}\n"));

// The releases: each a zip of the frozen launcher and the port stand-in as that version ships
// it, listed newest first as GitHub's API lists them.
string[] programFiles = ["run.py", "scripts", "shaders", "bin", "notes", "release.txt"];
var list = new JsonArray();
foreach (string tag in new[] { "v1.1.0", "v1.0.0" })
{
    string asset = $"example-port-{tag}-linux.zip", zipPath = Path.Combine(releases, tag, asset);
    Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
    File.Delete(zipPath);
    using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
    {
        Add(zip, "Uncharted.exe", File.ReadAllBytes(Path.Combine(stubs, "frozen", "Uncharted.exe")));
        string port = Path.Combine(stubs, "port");
        foreach (string f in Directory.EnumerateFiles(port, "*", SearchOption.AllDirectories))
        {
            string name = Path.GetRelativePath(port, f).Replace('\\', '/');
            // A release carries its program files only (launcher_tables program_files), the notes
            // up to its own version, and names itself.
            if (!programFiles.Contains(name.Split('/')[0]) || name.Contains("__pycache__")
                || name.StartsWith("notes/") && Ver(name[6..^3]) > Ver(tag)) continue;
            Add(zip, name, name == "release.txt" ? Encoding.ASCII.GetBytes(tag + "\n") : File.ReadAllBytes(f));
        }
    }
    list.Add(new JsonObject
    {
        ["tag_name"] = tag, ["name"] = tag, ["draft"] = false, ["prerelease"] = false,
        ["html_url"] = "https://github.com/example-user/example-port/releases/tag/" + tag,
        ["published_at"] = now.AddDays(tag == "v1.1.0" ? -1 : -20).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
        ["body"] = File.ReadAllText(Path.Combine(stubs, "port", "notes", tag + ".md")),
        ["assets"] = new JsonArray(new JsonObject
        {
            ["name"] = asset, ["size"] = new FileInfo(zipPath).Length,
            ["browser_download_url"] = $"https://github.com/example-user/example-port/releases/download/{tag}/{asset}",
        }),
    });
}
Write(Path.Combine(releases, "releases.json"), Encoding.UTF8.GetBytes(list.ToJsonString(new() { WriteIndented = true })));
// The FSR 4 files the launcher downloads from another repository's release (tag fsr4).
string fsr4 = Path.Combine(releases, "fsr4", "fsr4_shaders.zip");
Directory.CreateDirectory(Path.GetDirectoryName(fsr4)!);
File.Delete(fsr4);
using (var zip = ZipFile.Open(fsr4, ZipArchiveMode.Create))
    Add(zip, "fsr4_shaders/README.txt", Encoding.ASCII.GetBytes("Stand-in for the FSR 4 shader files.\n"));
Console.WriteLine($"game folder {game}\nsaves folder (user_dir) {user}\nreleases {releases}");

static string Source([CallerFilePath] string path = "") => path;

static Version Ver(string tag) => Version.Parse(tag.TrimStart('v'));

static void Write(string path, byte[] bytes)
{
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllBytes(path, bytes);
}

// Unix modes go into the zip, so the scripts keep their run bit where the unpacker honours it.
static void Add(ZipArchive zip, string name, byte[] bytes)
{
    var entry = zip.CreateEntry(name);
    entry.ExternalAttributes = (name is "Uncharted.exe" or "run.py" ? 0x81ED : 0x81A4) << 16;
    using var s = entry.Open();
    s.Write(bytes);
}

// One campaign save: USR-DATA with its task id at 0x9B4, encrypted as Saves.ReadCheckpoint
// decrypts it (the halves big-endian in the cipher block, stored little-endian), then the
// save's .sce_sys with param.bin, thumb.png (the game's picture of the moment) and icon0.png,
// dated when.
void Save(string folder, int g, int digit, int chapter, DateTime when)
{
    string name = $"SAVEDATA0{g}{digit}";
    var usr = new byte[0x1000];
    Encoding.ASCII.GetBytes("stand-in save " + name).CopyTo(usr, 0);
    var block = new byte[8];
    // The task id of the chapter's first checkpoint, as launcher_tables numbers them.
    BinaryPrimitives.WriteUInt32BigEndian(block, (uint)(g << 16 | chapter << 8 | 1));
    blowfish.ProcessBlock(block, 0, block, 0);
    BinaryPrimitives.WriteUInt32LittleEndian(usr.AsSpan(0x9B4), BinaryPrimitives.ReadUInt32BigEndian(block));
    BinaryPrimitives.WriteUInt32LittleEndian(usr.AsSpan(0x9B8), BinaryPrimitives.ReadUInt32BigEndian(block.AsSpan(4)));
    var (r, gr, b) = hues[g - 1];
    string meta = Path.Combine(folder, name + ".sce_sys");
    string[] files = [Path.Combine(folder, name, "USR-DATA"), Path.Combine(meta, "param.bin"), Path.Combine(meta, "thumb.png"),
        Path.Combine(meta, "icon0.png")];
    Write(files[0], usr);
    Write(files[1], Sfo(("SAVEDATA_DIRECTORY", name), ("TITLE", titles[g - 1])));
    Write(files[2], Png(160, 90, (x, y) => (r * (90 + chapter * 6) / 150 * y / 90, gr * y / 90, b * x / 160)));
    Write(files[3], Png(64, 64, (x, y) => (r, gr, b)));
    foreach (string f in files) File.SetLastWriteTime(f, when);
}

// PS4 SFO, little-endian: header, 16-byte entries, the key table, then the UTF-8 values
// (NUL-terminated, each slot a multiple of 4).
static byte[] Sfo(params (string Key, string Value)[] entries)
{
    var keys = new MemoryStream();
    var data = new MemoryStream();
    var index = new MemoryStream();
    var w = new BinaryWriter(index);
    foreach (var (key, value) in entries)
    {
        byte[] v = [.. Encoding.UTF8.GetBytes(value), 0];
        int max = (v.Length + 3) & ~3;
        w.Write((ushort)keys.Length); w.Write((ushort)0x0204); w.Write(v.Length); w.Write(max); w.Write((int)data.Length);
        keys.Write([.. Encoding.ASCII.GetBytes(key), 0]);
        data.Write(v);
        data.Write(new byte[max - v.Length]);
    }
    keys.Write(new byte[(4 - keys.Length % 4) % 4]);
    var o = new MemoryStream();
    var h = new BinaryWriter(o);
    int keyAt = 20 + (int)index.Length;
    h.Write("\0PSF"u8); h.Write(0x101); h.Write(keyAt); h.Write(keyAt + (int)keys.Length); h.Write(entries.Length);
    h.Write(index.ToArray()); h.Write(keys.ToArray()); h.Write(data.ToArray());
    return o.ToArray();
}

// A trophy file, big-endian: magic, file size, entry count and size, then 64-byte entries
// (name, offset, size) from 0x60 and the files: ICON0.PNG, TROP.SFM and an icon per trophy.
static byte[] Trp(int g, string title, (int R, int G, int B) hue)
{
    string[] grades = ["P", "G", "S", "B", "B", "B"];
    var files = new List<(string Name, byte[] Data)> { ("ICON0.PNG", Png(64, 64, (x, y) => (hue.R, hue.G, hue.B))) };
    var sfm = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<trophyconf version=\"1.1\" platform=\"ps4\">\n" +
        $"<npcommid>NPWR0000{g}_00</npcommid>\n<trophyset-version>01.00</trophyset-version>\n" +
        $"<title-name>{title}</title-name>\n<title-detail>Stand-in trophies of {title}.</title-detail>\n");
    for (int i = 0; i < grades.Length; i++)
    {
        sfm.Append($"<trophy id=\"{i:000}\" hidden=\"{(i == 5 ? "yes" : "no")}\" ttype=\"{grades[i]}\" pid=\"000\">" +
            $"<name>Stand-in trophy {i}</name><detail>Trophy {i} of the stand-in game.</detail></trophy>\n");
        int shade = 255 - i * 30;
        files.Add(($"TROP{i:000}.PNG", Png(64, 64, (x, y) => (hue.R * shade / 255, hue.G * shade / 255, (x + y) * 2))));
    }
    files.Insert(1, ("TROP.SFM", Encoding.UTF8.GetBytes(sfm.Append("</trophyconf>\n").ToString())));
    int head = 0x60 + 0x40 * files.Count;
    long size = head + files.Sum(f => (f.Data.Length + 15) & ~15);
    var o = new byte[size];
    new byte[] { 0xDC, 0xA2, 0x4D, 0x00 }.CopyTo(o, 0);
    BinaryPrimitives.WriteUInt32BigEndian(o.AsSpan(4), 3);
    BinaryPrimitives.WriteUInt64BigEndian(o.AsSpan(8), (ulong)size);
    BinaryPrimitives.WriteUInt32BigEndian(o.AsSpan(0x10), (uint)files.Count);
    BinaryPrimitives.WriteUInt32BigEndian(o.AsSpan(0x14), 0x40);
    int at = head;
    for (int i = 0; i < files.Count; i++)
    {
        int entry = 0x60 + 0x40 * i;
        Encoding.ASCII.GetBytes(files[i].Name).CopyTo(o, entry);
        BinaryPrimitives.WriteUInt64BigEndian(o.AsSpan(entry + 32), (ulong)at);
        BinaryPrimitives.WriteUInt64BigEndian(o.AsSpan(entry + 40), (ulong)files[i].Data.Length);
        files[i].Data.CopyTo(o, at);
        at += (files[i].Data.Length + 15) & ~15;
    }
    return o;
}

// menu.pak as GameArt.Read parses it: a 32-byte header (magic, entry count at 16, table offset
// at 20), one table entry whose end closes the header area, then per texture a 56-byte record
// (data offset, size, format, width, height) right before its dev path; the block data follows.
byte[] MenuPak()
{
    var textures = new List<(string Name, int Format, int W, int H, byte[] Data)>
    {
        // The menu's background gradient, dark gold to black.
        ("screen-background-color.tga", 71, 64, 32, Blocks(64, 32, (x, y) => Bc1(90 - y * 10, 70 - y * 8, 30 - y * 3))),
    };
    for (int g = 1; g <= 3; g++)
    {
        var (r, gr, b) = hues[g - 1];
        // The portrait: the game's colour, lighter towards the top; the trans texture keeps an
        // ellipse of it over the gradient.
        textures.Add(($"u{g}-drake-color.tga", 71, 512, 512, Blocks(512, 512, (x, y) =>
            Bc1(r * (256 - y) / 200, gr * (256 - y) / 200, b * (256 - y) / 200 + x / 4))));
        textures.Add(($"u{g}-drake-trans.tga", 80, 256, 512, Blocks(256, 512, (x, y) =>
        {
            double dx = (x - 32) / 24.0, dy = (y - 64) / 56.0;
            return [(byte)Math.Clamp(255 * (1.6 - dx * dx - dy * dy), 0, 255), 0, 0, 0, 0, 0, 0, 0];
        })));
    }
    var o = new MemoryStream();
    var w = new BinaryWriter(o);
    w.Write(0xA79u); w.Write(new byte[12]); w.Write(1u); w.Write(32u); w.Write(new byte[8]);
    w.Write(new byte[12]);
    int data = 0;
    foreach (var t in textures)
    {
        var record = new byte[56];
        BitConverter.TryWriteBytes(record.AsSpan(0), data);
        BitConverter.TryWriteBytes(record.AsSpan(8), t.Data.Length);
        BitConverter.TryWriteBytes(record.AsSpan(20), t.Format);
        BitConverter.TryWriteBytes(record.AsSpan(32), t.W);
        BitConverter.TryWriteBytes(record.AsSpan(36), t.H);
        w.Write(record);
        w.Write(Encoding.ASCII.GetBytes($"c:/dev/standin/build/texture2/menu/{t.Name}\0\0\0\0"));
        data += t.Data.Length;
    }
    // The table entry: offset 0, size = the header area.
    int header = (int)o.Length;
    o.Position = 36;
    w.Write(header);
    o.Position = header;
    foreach (var t in textures) w.Write(t.Data);
    return o.ToArray();
}

// Blocks of 8 bytes laid as GameArt.Decode reads them: 8x8-block tiles in Morton order, the
// image's rows bottom-up; block(x, y) gives the block at column x, row y from the top.
static byte[] Blocks(int w, int h, Func<int, int, byte[]> block)
{
    int bx = w / 4, by = h / 4, pitch = Math.Max(1, bx / 8);
    var o = new byte[bx * by * 8];
    for (int i = 0; i < bx * by; i++)
    {
        int m = i % 64, mx = 0, my = 0;
        for (int k = 0; k < 3; k++)
        {
            mx |= (m >> 2 * k & 1) << k;
            my |= (m >> 2 * k + 1 & 1) << k;
        }
        int x = i / 64 % pitch * 8 + mx, y = i / 64 / pitch * 8 + my;
        if (x < bx && y < by) block(x, by - 1 - y).CopyTo(o, i * 8);
    }
    return o;
}

// A one-colour BC1 block: both endpoints the same 5:6:5 colour, every index 0.
static byte[] Bc1(int r, int g, int b)
{
    int c = Math.Clamp(r, 0, 255) >> 3 << 11 | Math.Clamp(g, 0, 255) >> 2 << 5 | Math.Clamp(b, 0, 255) >> 3;
    return [(byte)c, (byte)(c >> 8), (byte)c, (byte)(c >> 8), 0, 0, 0, 0];
}

// XVAG as GameMusic.Decode reads it: "XVAG", the header length at 4, chunks from 32 (fmat:
// codec, the ATRAC9 mark 9, sample count, rate at +20; a9in: the four config bytes at +8),
// then superframes. Silent frames do: the LibAtrac9 stand-in decodes none.
static byte[] Xvag(int seconds)
{
    // 48 kHz (rate index 7), stereo (channel configuration 2), 256-byte frames, four a superframe.
    uint bits = 7u << 20 | 2u << 17 | 255u << 5 | 2u << 3;
    int superframes = seconds * 48000 / 1024, header = 32 + 8 + 24 + 8 + 12;
    var o = new MemoryStream();
    var w = new BinaryWriter(o);
    w.Write("XVAG"u8); w.Write(header); w.Write(new byte[24]);
    w.Write("fmat"u8); w.Write(24); w.Write(2); w.Write(9); w.Write(superframes * 1024); w.Write(0); w.Write(0); w.Write(48000);
    w.Write("a9in"u8); w.Write(12); w.Write(1024); w.Write(0); w.Write(new byte[] { 0xFE, (byte)(bits >> 16), (byte)(bits >> 8), (byte)bits });
    w.Write(new byte[superframes * 1024]);
    return o.ToArray();
}

// An 8-bit RGB PNG, one IDAT.
static byte[] Png(int w, int h, Func<int, int, (int R, int G, int B)> pixel)
{
    var raw = new MemoryStream();
    using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
        for (int y = 0; y < h; y++)
        {
            z.WriteByte(0);
            for (int x = 0; x < w; x++)
            {
                var (r, g, b) = pixel(x, y);
                z.Write([(byte)Math.Clamp(r, 0, 255), (byte)Math.Clamp(g, 0, 255), (byte)Math.Clamp(b, 0, 255)]);
            }
        }
    var o = new MemoryStream();
    o.Write([137, 80, 78, 71, 13, 10, 26, 10]);
    void Chunk(string type, byte[] data)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        var n = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(n, data.Length);
        o.Write(n);
        o.Write(body);
        uint c = 0xFFFFFFFF;
        foreach (byte x in body)
        {
            c ^= x;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ c >> 1 : c >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(n, ~c);
        o.Write(n);
    }
    var ihdr = new byte[13];
    BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
    BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
    ihdr[8] = 8;
    ihdr[9] = 2;
    Chunk("IHDR", ihdr);
    Chunk("IDAT", raw.ToArray());
    Chunk("IEND", []);
    return o.ToArray();
}
