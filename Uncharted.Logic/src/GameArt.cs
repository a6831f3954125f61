/*
 * Builds 512x512 PNG cover images in a cache folder from textures in a game's menu.pak. Covers
 * finds the pack through MenuPak and pulls the background gradient plus each game's color and
 * trans textures with Read. It then expands them to RGBA with Decode, which relies on Morton, Bc1
 * and Bc4, and blends them down to CoverSize. Each cover goes out through Png and Crc. A stamp
 * made from Version, the pack's length and its write time is kept in covers.key, so a later call
 * with an unchanged pack returns the cached paths without reading it. CoversFromIcons takes a
 * separate route, re-encoding each install's icon0.png with its own per-file stamp.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Uncharted.Logic;

/// Cover art from the game's own files: textures inside menu.pak and the
/// install's icon0.png.
public static partial class GameArt
{
    /// <summary>
    /// Part of every cache stamp in Covers and CoversFromIcons, so changing it makes both treat
    /// every existing cached cover as stale.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// Edge length in pixels of every cover written by Covers and CoversFromIcons.
    /// </summary>
    public const int CoverSize = 512;

    /// The game's menu art pack inside a game folder, or null when it is missing.
    public static string MenuPak(string gameDir)
    {
        // Only an existing file is returned, so callers test for null instead of catching a
        // missing-file error.
        string pak = Path.Combine([gameDir, "u1data", "build", "main", "pak19", "ps4", "menu.pak"]);
        return File.Exists(pak) ? pak : null;
    }

    /// Reads the listed TGA textures out of a menu.pak: the header's entry table gives
    /// the size of the pack's header area, where each texture's dev path sits behind
    /// its record; the records point into the file area that follows.
    public static Dictionary<string, Texture> Read(string pakPath, IEnumerable<string> names)
    {
        // Both lookups ignore case, so a requested name matches a path's basename in any casing,
        // and each name is stored at most once.
        HashSet<string> wanted = names.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, Texture> found = new(StringComparer.OrdinalIgnoreCase);
        using FileStream f = File.OpenRead(pakPath);
        byte[] head = new byte[32];
        f.ReadExactly(head);
        uint magic = BitConverter.ToUInt32(head, 0);
        // Any header value other than these three stops the read with an exception instead of
        // giving an empty result.
        if (magic is not (0xA79u or 0x10A79u or 0x80000A79u))
        {
            throw new InvalidDataException("not a Naughty Dog pak");
        }
        uint entryCount = BitConverter.ToUInt32(head, 16);
        uint tableOffset = BitConverter.ToUInt32(head, 20);
        // The table of entryCount 12-byte entries must fit between tableOffset and the end of the
        // file, and dividing instead of multiplying keeps the check from overflowing. Example: a
        // 1,000-byte file with tableOffset 880 allows at most 10 entries.
        if (entryCount == 0 || tableOffset > f.Length || entryCount > (f.Length - tableOffset) / 12)
        {
            throw new InvalidDataException("unexpected pak layout");
        }
        byte[] table = new byte[12 * (long)entryCount];
        f.Seek(tableOffset, SeekOrigin.Begin);
        f.ReadExactly(table);
        // The last 12-byte entry ends where the file area begins.
        long last = BitConverter.ToUInt32(table, 12 * (int)entryCount - 12) + BitConverter.ToUInt32(table, 12 * (int)entryCount - 8);
        // The whole header area is read into memory below, so it is capped at 64 MiB (64 << 20
        // bytes).
        if (last <= 0 || last > 64 << 20)
        {
            throw new InvalidDataException("unexpected pak layout");
        }
        byte[] pak = new byte[last];
        f.Seek(0, SeekOrigin.Begin);
        f.ReadExactly(pak);
        // Latin-1 maps each byte to exactly one char, so a match's Index in s is also its byte
        // offset in pak.
        string s = System.Text.Encoding.Latin1.GetString(pak);
        // The lazy [^\x00]*? keeps each match inside one NUL-terminated path, and only .tga paths
        // under build/texture2 qualify.
        foreach (Match m in Regex.Matches(s, @"[a-z]:/dev/[^\x00]*?/build/texture2/[^\x00]*?\.tga", RegexOptions.IgnoreCase))
        {
            string basename = m.Value[(m.Value.LastIndexOf('/') + 1)..];
            int at = m.Index;
            // The first usable path for a name wins, and at must be at least 56 because the record
            // fields are read at fixed offsets reaching back to at - 56.
            if (!wanted.Contains(basename) || found.ContainsKey(basename) || at < 56)
            {
                continue;
            }
            // The record sits just before its path: offset at -56, size at -48, format at -36,
            // width and height at -24 and -20. recordOffset counts from the start of the file area
            // at last.
            uint recordOffset = BitConverter.ToUInt32(pak, at - 56);
            uint recordSize = BitConverter.ToUInt32(pak, at - 48);
            uint format = BitConverter.ToUInt32(pak, at - 36);
            int w = BitConverter.ToInt32(pak, at - 24), h = BitConverter.ToInt32(pak, at - 20);
            // Decode treats format 80 as BC4 and the other two as BC1. Failing entries are skipped
            // rather than fatal, and the record must end inside the file.
            if (format is not (71 or 72 or 80) || w <= 0 || w > 4096 || h <= 0 || h > 4096 || last + recordOffset + recordSize > f.Length)
            {
                continue;
            }
            // This is 8 bytes per 4x4 block, with partial blocks rounded up. Example: a 1024x512
            // texture is 256x128 blocks, so 262,144 bytes.
            int need = Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * 8;
            if (need > recordSize)
            {
                continue;
            }
            // Only the bytes Decode needs are read, even when the record is larger.
            byte[] data = new byte[need];
            f.Seek(last + recordOffset, SeekOrigin.Begin);
            f.ReadExactly(data);
            found[basename] = new Texture(basename, (int)format, w, h, data);
        }
        return found;
    }

    /// A cover PNG per game, cached by the pack's size and time: each game's portrait
    /// blended over the menu background gradient, its trans texture as the blend's
    /// alpha. Null when the pack or one of the textures is missing.
    public static Dictionary<string, string> Covers(string gameDir, string cacheDir)
    {
        string pak = MenuPak(gameDir);
        if (pak == null)
        {
            return null;
        }
        var pakInfo = new FileInfo(pak);
        // The stamp changes whenever Version, the pack's length or its UTC write time changes.
        string stamp = $"{Version}|{pakInfo.Length}|{pakInfo.LastWriteTimeUtc.Ticks}";
        string stampFile = Path.Combine(cacheDir, "covers.key");
        Dictionary<string, string> outFiles = Tables.GameKeys.ToDictionary(g => g, g => Path.Combine(cacheDir, "cover_" + g + ".png"));
        try
        {
            // Cached covers are reused only when the stamp matches and every cover file exists. A
            // missing or unreadable covers.key lands in the empty catch, and the covers are
            // rebuilt.
            if (File.ReadAllText(stampFile) == stamp && outFiles.Values.All(File.Exists))
            {
                return outFiles;
            }
        }
        catch { }
        var wanted = new List<string> { "screen-background-color.tga" };
        foreach (string g in Tables.GameKeys)
        {
            wanted.Add(g + "-drake-color.tga");
            wanted.Add(g + "-drake-trans.tga");
        }
        var textures = Read(pak, wanted);
        // One absent texture makes the whole result null, so no partial set of covers is written.
        if (!wanted.All(textures.ContainsKey))
        {
            return null;
        }
        Texture gradient = textures["screen-background-color.tga"];
        byte[] gradientRgba = Decode(gradient);
        Directory.CreateDirectory(cacheDir);
        foreach (string g in Tables.GameKeys)
        {
            Texture col = textures[g + "-drake-color.tga"], tra = textures[g + "-drake-trans.tga"];
            byte[] color = Decode(col), trans = Decode(tra);
            int N = CoverSize;
            // These are the box of source pixels averaged into one cover pixel, truncated by
            // integer division. Example: a 1024x2048 color texture gives sample 2 and scale 4, so
            // each cover pixel averages 8 source pixels.
            int sample = col.Width / N, scale = col.Height / N;
            byte[] rgb = new byte[N * N * 3];
            for (int ty = 0; ty < N; ty++)
            {
                for (int sx = 0; sx < N; sx++)
                {
                    // The gradient is sampled from its centered square of side gradient.Height,
                    // stretched across N columns. Example: for a 1920x1080 gradient with N 512, sx
                    // 0 maps to column 420 and sx 511 to column 1497.
                    int gx = gradient.Width / 2 - gradient.Height / 2 + sx * gradient.Height / N;
                    int gi = (ty * gradient.Height / N * gradient.Width + gx) * 4;
                    double r = 0, gg = 0, b = 0, a = 0;
                    int n = 0;
                    for (int yy = 0; yy < scale; yy++)
                    {
                        for (int xx = 0; xx < sample; xx++)
                        {
                            int pi = ((ty * scale + yy) * col.Width + sx * sample + xx) * 4;
                            // The trans column is scaled by tra.Width / col.Width while the row is
                            // shared with the color texture. Math.Min below clamps the index to
                            // the last pixel, and only each trans pixel's first byte is summed as
                            // alpha.
                            int ti = ((ty * scale + yy) * tra.Width + (sx * sample + xx) * tra.Width / col.Width) * 4;
                            r += color[pi]; gg += color[pi + 1]; b += color[pi + 2]; a += trans[Math.Min(ti, trans.Length - 4)];
                            n++;
                        }
                    }
                    // a ends in 0..1: at 0 only the gradient shows, and at 1 only the averaged
                    // portrait.
                    r /= n; gg /= n; b /= n; a = a / n / 255;
                    int di = (ty * N + sx) * 3;
                    rgb[di] = (byte)(gradientRgba[gi] * (1 - a) + r * a);
                    rgb[di + 1] = (byte)(gradientRgba[gi + 1] * (1 - a) + gg * a);
                    rgb[di + 2] = (byte)(gradientRgba[gi + 2] * (1 - a) + b * a);
                }
            }
            // Every cover is written before the stamp below, so covers.key is only updated once
            // all covers of this call exist.
            Store.WriteAtomic(outFiles[g], Png(rgb, N, N));
        }
        Store.WriteAtomic(stampFile, stamp);
        return outFiles;
    }

    /// An 8-bit RGB PNG: filter 0 on every row, one zlib-compressed IDAT chunk.
    public static byte[] Png(byte[] rgb, int w, int h)
    {
        using var o = new MemoryStream();
        // The standard PNG file signature comes first.
        o.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        byte[] ihdr = new byte[13];
        // Each chunk is written as PNG lays it out: data length, then type and data, then a CRC
        // over type plus data. Length and CRC are byte-reversed from BitConverter order into PNG's
        // big-endian order.
        void Chunk(string type, byte[] data)
        {
            var len = BitConverter.GetBytes(data.Length);
            Array.Reverse(len);
            o.Write(len);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            o.Write(body);
            var crc = BitConverter.GetBytes(Crc(body));
            Array.Reverse(crc);
            o.Write(crc);
        }
        void BE(int at, int v) { ihdr[at] = (byte)(v >> 24); ihdr[at + 1] = (byte)(v >> 16); ihdr[at + 2] = (byte)(v >> 8); ihdr[at + 3] = (byte)v; }
        // The IHDR holds width, height, bit depth 8 and color type 2 (truecolor RGB). The
        // compression, filter and interlace bytes stay 0.
        BE(0, w); BE(4, h); ihdr[8] = 8; ihdr[9] = 2;
        Chunk("IHDR", ihdr);
        var idat = new MemoryStream();
        // leaveOpen keeps idat usable after z is disposed, and disposing z before ToArray flushes
        // the final zlib data. Each row gets a leading 0 filter byte.
        using (var z = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (int y = 0; y < h; y++)
            {
                z.WriteByte(0);
                z.Write(rgb, y * w * 3, w * 3);
            }
        }
        Chunk("IDAT", idat.ToArray());
        Chunk("IEND", []);
        return o.ToArray();
    }

    /// <summary>
    /// This is the CRC-32 used by PNG (reflected polynomial 0xEDB88320, initial and final XOR with
    /// all ones), computed bit by bit without a table.
    /// </summary>
    static uint Crc(byte[] data)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            c ^= b;
            for (int i = 0; i < 8; i++)
            {
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
        }
        return c ^ 0xFFFFFFFF;
    }

    /// Position of index i within an 8x8 tile: x from the even bits, y from the odd ones.
    static (int X, int Y) Morton(int i)
    {
        // Example: i = 13 (binary 001101) takes bits 0, 2, 4 = 1, 1, 0 for x = 3 and bits 1, 3, 5
        // = 0, 1, 0 for y = 2.
        int x = 0, y = 0;
        for (int k = 0; k < 3; k++)
        {
            x |= (i >> (2 * k) & 1) << k;
            y |= (i >> (2 * k + 1) & 1) << k;
        }
        return (x, y);
    }

    /// RGBA8888 from one surface mip: 4x4 blocks in Morton order, rows bottom-up.
    public static byte[] Decode(Texture t)
    {
        int w = t.Width, h = t.Height;
        // Partial blocks at the edges count, as in Read; images smaller than a block still count as
        // one block per axis.
        int blocksX = Math.Max(1, (w + 3) / 4), blocksY = Math.Max(1, (h + 3) / 4);
        // Tiles of 8x8 blocks lie pitch to a row. Example: a 1024-pixel-wide texture has 256
        // blocks per row and pitch 32.
        int pitch = Math.Max(1, blocksX / 8);
        var outRgba = new byte[w * h * 4];
        var block = new byte[64];
        // Index i walks block data in storage order at i * 8 bytes. i / 64 picks the tile and
        // Morton gives the block inside it, and blocks landing outside the image are skipped.
        for (int i = 0; i < blocksX * blocksY; i++)
        {
            int sb = i / 64;
            (int mx, int my) = Morton(i % 64);
            int x = sb % pitch * 8 + mx, y = sb / pitch * 8 + my;
            if (x >= blocksX || y >= blocksY)
            {
                continue;
            }
            if (t.Format == 80)
            {
                Bc4(t.Data, i * 8, block);
            }
            else
            {
                Bc1(t.Data, i * 8, block);
            }
            for (int p = 0; p < 16; p++)
            {
                // Rows are flipped so block row 0 fills the image's bottom rows. Pixels past the
                // right edge or above the top are dropped.
                int px = x * 4 + p % 4, py = h - 1 - (y * 4 + p / 4);
                if (px < w && py >= 0)
                {
                    Buffer.BlockCopy(block, p * 4, outRgba, (py * w + px) * 4, 4);
                }
            }
        }
        return outRgba;
    }

    static void Bc4(byte[] d, int at, byte[] o)
    {
        int v0 = d[at], v1 = d[at + 1];
        // The first two bytes are the endpoints, and shifting the 64-bit read by 16 leaves 48 bits
        // of 3-bit indices. Example: v0 200 and v1 60 give pal[2] = (6 * 200 + 60) / 7 = 180.
        ulong idx = BitConverter.ToUInt64(d, at) >> 16;
        var pal = new int[8];
        for (int i = 0; i < 8; i++)
        {
            // v0 > v1 selects six values in sevenths between the two; otherwise four in fifths,
            // then 0 and 255.
            pal[i] = i == 0 ? v0 : i == 1 ? v1
                : v0 > v1 ? ((8 - i) * v0 + (i - 1) * v1) / 7
                : i < 6 ? ((6 - i) * v0 + (i - 1) * v1) / 5
                : i == 6 ? 0 : 255;
        }
        for (int p = 0; p < 16; p++)
        {
            // Three bits per pixel, with pixel 0 in the lowest bits; the value is grey, opaque.
            o[p * 4] = o[p * 4 + 1] = o[p * 4 + 2] = (byte)pal[(int)(idx >> 3 * p) & 7];
            o[p * 4 + 3] = 255;
        }
    }

    static void Bc1(byte[] d, int at, byte[] o)
    {
        // The two RGB565 endpoints are followed by 32 bits of 2-bit indices, with pixel 0 in the
        // lowest bits.
        ushort c0 = BitConverter.ToUInt16(d, at), c1 = BitConverter.ToUInt16(d, at + 2);
        uint idx = BitConverter.ToUInt32(d, at + 4);
        var pal = new int[16];
        void Col(int idx, ushort c)
        {
            // Each 565 channel is scaled to 0..255. Example: c = 0xF800 gives red 31 * 255 / 31 =
            // 255, with green and blue at 0.
            pal[idx * 4] = (c >> 11) * 255 / 31;
            pal[idx * 4 + 1] = (c >> 5 & 0x3F) * 255 / 63;
            pal[idx * 4 + 2] = (c & 0x1F) * 255 / 31;
            pal[idx * 4 + 3] = 255;
        }
        Col(0, c0);
        Col(1, c1);
        // When c0 > c1, entries 2 and 3 sit at 1/3 and 2/3 between the endpoints. Otherwise entry
        // 2 is their midpoint and entry 3 is black.
        for (int i = 0; i < 3; i++)
        {
            if (c0 > c1)
            {
                pal[8 + i] = (2 * pal[i] + pal[4 + i]) / 3;
                pal[12 + i] = (pal[i] + 2 * pal[4 + i]) / 3;
            }
            else
            {
                pal[8 + i] = (pal[i] + pal[4 + i]) / 2;
                pal[12 + i] = 0;
            }
        }
        // Entry 2 is always opaque, and entry 3 is transparent only when c0 <= c1.
        pal[11] = 255;
        pal[15] = c0 > c1 ? 255 : 0;
        for (int p = 0; p < 16; p++)
        {
            int s = (int)(idx >> 2 * p) & 3;
            for (int c = 0; c < 4; c++)
            {
                o[p * 4 + c] = (byte)pal[s * 4 + c];
            }
        }
    }

    /// The first of the folders that holds a menu.pak, or null.
    public static string MenuPakFolder(IEnumerable<string> folders) =>
        folders.FirstOrDefault(f => f.Length > 0 && MenuPak(f) != null);

    /// <summary>
    /// For each key and folder, sce_sys/icon0.png becomes a CoverSize cover cached as
    /// cover_&lt;key&gt;_icon.png, stamped in a sibling .key file. Folders with no icon, or whose
    /// icon Rgb.ReadPng returns null for, are left out, so the result can be empty.
    /// </summary>
    public static Dictionary<string, string> CoversFromIcons(IReadOnlyDictionary<string, string> folders, string cacheDir)
    {
        var covers = new Dictionary<string, string>();
        foreach ((string key, string dir) in folders)
        {
            string icon = Path.Combine(dir, "sce_sys", "icon0.png");
            if (!File.Exists(icon))
            {
                continue;
            }
            var ii = new FileInfo(icon);
            string stamp = $"{Version}|{ii.Length}|{ii.LastWriteTimeUtc.Ticks}";
            string outPath = Path.Combine(cacheDir, "cover_" + key + "_icon.png");
            try
            {
                // Reuse needs both the cached PNG and a matching stamp. A failed read of the .key
                // file falls through to a rebuild.
                if (File.Exists(outPath) && File.ReadAllText(outPath + ".key") == stamp)
                {
                    covers[key] = outPath;
                    continue;
                }
            }
            catch { }
            Rgb img = Rgb.ReadPng(icon);
            if (img == null)
            {
                continue;
            }
            if (img.W != CoverSize || img.H != CoverSize)
            {
                // Icons of any other size go through Rgb.Fill to reach CoverSize x CoverSize.
                img = img.Fill(CoverSize, CoverSize);
            }
            Directory.CreateDirectory(cacheDir);
            Store.WriteAtomic(outPath, img.ToPng());
            // The stamp is written only after its PNG, so a stamp is not left without its cover.
            Store.WriteAtomic(outPath + ".key", stamp);
            covers[key] = outPath;
        }
        return covers;
    }

    /// <summary>
    /// Data holds only the block bytes Read copied, exactly what Decode needs for Width x Height.
    /// </summary>
    public sealed record Texture(string Name, int Format, int Width, int Height, byte[] Data);
}
