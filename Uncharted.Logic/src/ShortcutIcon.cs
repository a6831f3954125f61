using System.IO;

namespace Uncharted.Logic;

/// <summary>Square launcher icon from PS4's icon0.png: letterboxed square + downscaled ladder for shortcuts.vdf.</summary>
public static class ShortcutIcon
{
    private static readonly int[] Sizes = [ 256, 128, 64, 48, 32, 16 ];

    /// <summary>Writes a square .ico into <paramref name="iconPath" />; returns false and leaves no traces when the game has no icon0.</summary>
    public static bool Write(string gameDir, string iconPath)
    {
        // A missing icon0 returns false here, before any file is written.
        var art = Rgb.ReadPng(Path.Combine(gameDir, "sce_sys", "icon0.png"));
        if (art == null)
            return false;
        var side = Math.Min(art.W, art.H);
        // Square art skips the fill and ships as-is.
        if (art.W != art.H)
            art = art.Fill(side, side);
        // Written to a temporary file, then moved into place.
        var dest = iconPath + ".tmp";
        File.WriteAllBytes(dest, Ico([ .. Sizes.Select(s => art.Resize(s, s)) ]));
        // Overwrite is on, so reruns replace the icon, and a failed write above leaves the old
        // icon untouched.
        File.Move(dest, iconPath, true);
        return true;
    }

    /// <summary>An .ico whose 32-bit frames are all BITMAPINFOHEADER DIBs.</summary>
    public static byte[] Ico(IReadOnlyList<Rgb> images)
    {
        var frames = images.Select(Dib).ToList();    // oldest-style DIB frames a SHELL32 icon loader accepts without question
        using var m = new MemoryStream();
        using var w = new BinaryWriter(m);
        w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)images.Count);
        // Frames follow the 6-byte header and 16 bytes per entry, so six sizes put the first frame
        // at 6 + 16*6 = 102.
        var offset = 6 + 16 * images.Count;
        for (var i = 0; i < images.Count; i++)
        {
            var img = images[i];
            // A size byte cannot hold 256, so 0 stands for it.
            w.Write((byte)(img.W >= 256 ? 0 : img.W)); w.Write((byte)(img.H >= 256 ? 0 : img.H));
            w.Write((byte)0); w.Write((byte)0); w.Write((ushort)1); w.Write((ushort)32);
            w.Write(frames[i].Length); w.Write(offset); offset += frames[i].Length;
        }
        foreach (var f in frames)
            w.Write(f);
        return m.ToArray();
    }

    /// <summary>BITMAPINFOHEADER + bottom-up BGRA + AND mask (all-opaque).</summary>
    private static byte[] Dib(Rgb img)
    {
        var (w, h) = (img.W, img.H);
        var rowBytes = (w + 31) / 32 * 4;    // 1-bpp AND-mask rows pad to 4
        using var m = new MemoryStream();
        using var wr = new BinaryWriter(m);
        // Height counts colour and mask rows together. A 32x32 frame's image size is 32*32*4 +
        // 4*32 = 4224.
        wr.Write(40); wr.Write(w); wr.Write(h * 2); wr.Write((ushort)1); wr.Write((ushort)32);
        wr.Write(0); wr.Write(w * h * 4 + rowBytes * h); wr.Write(0); wr.Write(0); wr.Write(0); wr.Write(0);    // no compression, image size, zeroed resolution and palette fields
        // Rows go bottom-up. Each 3-byte pixel is written with its bytes reversed, then alpha 255.
        for (var y = h - 1; y >= 0; y--)
            for (var x = 0; x < w; x++)
            {
                var o = (y * w + x) * 3;
                wr.Write(img.Px[o + 2]); wr.Write(img.Px[o + 1]); wr.Write(img.Px[o]); wr.Write((byte)255);
            }
        wr.Write(new byte[rowBytes * h]);    // AND mask: all zeros = all opaque
        return m.ToArray();
    }
}
