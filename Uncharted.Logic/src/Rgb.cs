/*
 * Holds an 8-bit RGB image as a flat pixel array and provides the few operations the grid artwork
 * needs. DecodePng walks PNG chunks, inflates the joined IDAT data, undoes the row filters and
 * drops alpha; ReadPng wraps it for files. Resize runs ResizeAxis horizontally, then vertically.
 * Fill, Blur, Blend and Crop return new images, while Paste writes into this one.
 */
using System.IO.Compression;

namespace Uncharted.Logic;

/// <summary>
/// Just enough of PIL's Image for Steam grid art: open, resize, crop, blur, blend, paste,
/// and PNG out.
/// </summary>
public sealed class Rgb
{
    public readonly int W;
    public readonly int H;
    /// <summary>
    /// Row-major, three bytes per pixel: pixel (x, y) starts at (y * W + x) * 3.
    /// </summary>
    public readonly byte[] Px;

    public Rgb(int w, int h, byte[]? px = null)
    {
        W = w;
        H = h;
        // Without a buffer the image starts black; a given buffer becomes the pixel store as is.
        Px = px ?? new byte[w * h * 3];
    }

    /// <summary>Image.open(path).convert("RGB"), or null when the file cannot be read or decoded.</summary>
    public static Rgb? ReadPng(string path)
    {
        try
        {
            return DecodePng(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or IndexOutOfRangeException or ArgumentException)
        {
            // Only the listed exception types become null, including those DecodePng raises on
            // malformed data; others propagate.
            return null;
        }
    }

    /// <summary>
    /// Non-interlaced 8-bit indexed, gray, gray+alpha, RGB and RGBA PNG.
    /// </summary>
    public static Rgb? DecodePng(byte[] d)
    {
        if (d.Length < 8 || d[0] != 137 || d[1] != 80 || d[2] != 78 || d[3] != 71)
        {
            return null;
        }
        var pos = 8;
        var w = 0;
        var h = 0;
        var bitDepth = 0;
        var colorType = 0;
        var interlace = 0;
        byte[]? palette = null;
        var idat = new MemoryStream();
        while (pos + 8 <= d.Length)
        {
            // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC,
            // which is skipped unchecked. Lengths of 2^31 or more read as negative through BE and
            // are rejected.
            var length = BE(d, pos);
            var type = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
            var pd = pos + 8;
            if (length < 0 || pd + length > d.Length)
            {
                return null;
            }
            if (type == "IHDR")
            {
                if (length < 13)
                {
                    return null;
                }
                w = BE(d, pd);
                h = BE(d, pd + 4);
                bitDepth = d[pd + 8];
                colorType = d[pd + 9];
                interlace = d[pd + 12];
            }
            else if (type == "PLTE")
            {
                palette = d[pd..(pd + length)];
            }
            else if (type == "IDAT")
            {
                // IDAT data may span several chunks; together they form one zlib stream.
                idat.Write(d, pd, length);
            }
            else if (type == "IEND")
            {
                break;
            }
            pos = pd + length + 4;
        }
        int chans = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        // Only 8-bit, non-interlaced images up to 4096 pixels a side are decoded, and indexed ones
        // need a PLTE chunk.
        if (w <= 0 || h <= 0 || w > 4096 || h > 4096 || bitDepth != 8 || chans == 0 || interlace != 0 || (colorType == 3 && palette == null))
        {
            return null;
        }
        idat.Position = 0;
        using var z = new ZLibStream(idat, CompressionMode.Decompress);
        var stride = w * chans;
        // Each row is a filter-type byte plus stride bytes, so a 100-pixel RGBA row takes 401.
        var raw = new byte[(stride + 1) * h];
        var got = 0;
        int n;
        // Read may return less than asked, so it loops; a stream that ends early gives null.
        while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0)
        {
            got += n;
        }
        if (got < raw.Length)
        {
            return null;
        }

        var bpp = chans;
        var prev = new byte[stride];
        var cur = new byte[stride];
        var outImg = new Rgb(w, h);
        for (var y = 0; y < h; y++)
        {
            var f = raw[y * (stride + 1)];
            Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
            for (var x = 0; x < stride; x++)
            {
                // a, b and c are the bytes one pixel left, above and above-left, with 0 outside
                // the image; prev starts as zeros for the first row.
                var a = x >= bpp ? cur[x - bpp] : 0;
                var b = prev[x];
                var c = x >= bpp ? prev[x - bpp] : 0;
                // The byte cast gives the modulo-256 sum the filters need; Average floors, so a =
                // 7, b = 10 gives 8.
                cur[x] = (byte)(cur[x] + f switch
                {
                    0 => 0,
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => Paeth(a, b, c),
                    _ => throw new InvalidDataException("PNG filter " + f)
                });
            }
            for (var x = 0; x < w; x++)
            {
                var o = (y * w + x) * 3;
                var q = x * bpp;
                if (colorType == 3)
                {
                    // An index past the palette throws IndexOutOfRangeException, which ReadPng
                    // maps to null.
                    var i = cur[q] * 3;
                    outImg.Px[o] = palette![i];
                    outImg.Px[o + 1] = palette[i + 1];
                    outImg.Px[o + 2] = palette[i + 2];
                }
                else if (bpp <= 2)
                {
                    // Gray samples fill all three channels; alpha, here and for RGBA, is
                    // discarded.
                    outImg.Px[o] = outImg.Px[o + 1] = outImg.Px[o + 2] = cur[q];
                }
                else
                {
                    outImg.Px[o] = cur[q];
                    outImg.Px[o + 1] = cur[q + 1];
                    outImg.Px[o + 2] = cur[q + 2];
                }
            }
            (prev, cur) = (cur, prev);
        }
        return outImg;
    }

    static int BE(byte[] d, int p) => (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];

    static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        // Picks the neighbour nearest a + b - c, preferring a, then b, on ties: a = 10, b = 20, c
        // = 15 gives distances 5, 5, 0, so c.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>output.save(path, PNG).</summary>
    public byte[] ToPng() => GameArt.Png(Px, W, H);

    /// <summary>Image.resize(size) with a triangle filter, widened when shrinking.</summary>
    public Rgb Resize(int w, int h) => ResizeAxis(ResizeAxis(this, w, horizontal: true), h, horizontal: false);

    static Rgb ResizeAxis(Rgb src, int size, bool horizontal)
    {
        var srcLen = horizontal ? src.W : src.H;
        var outImg = horizontal ? new Rgb(size, src.H) : new Rgb(src.W, size);
        var scale = (double)size / srcLen;
        // When shrinking, the triangle widens to 1/scale source pixels so every source pixel
        // contributes.
        var support = Math.Max(1.0, 1.0 / scale);
        var crossLen = horizontal ? src.H : src.W;
        var acc = new double[3];
        for (var o = 0; o < size; o++)
        {
            // Example: 4 pixels to 2 gives scale 0.5 and support 2; output 0 centres at 0.5 and
            // spans 0..3 with weights 0.75, 0.75, 0.25, 0, norm 1.75.
            var centre = (o + 0.5) / scale - 0.5;
            var lo = Math.Max(0, (int)Math.Floor(centre - support));
            var hi = Math.Min(srcLen - 1, (int)Math.Ceiling(centre + support));
            var weights = new double[hi - lo + 1];
            double norm = 0;
            for (var i = lo; i <= hi; i++)
            {
                norm += weights[i - lo] = Math.Max(0.0, 1.0 - Math.Abs(i - centre) / support);
            }
            // With no positive weight the nearest source pixel is used, keeping the division by
            // norm defined.
            if (norm <= 0)
            {
                weights = [1.0];
                lo = hi = Math.Clamp((int)Math.Round(centre), 0, srcLen - 1);
                norm = 1.0;
            }
            for (var j = 0; j < crossLen; j++)
            {
                acc[0] = acc[1] = acc[2] = 0;
                for (var i = lo; i <= hi; i++)
                {
                    var wt = weights[i - lo];
                    if (wt == 0)
                    {
                        continue;
                    }
                    // Horizontally j is the row and i the column, vertically the reverse; the
                    // vertical pass leaves the width unchanged, so src.W indexes both images.
                    var s = (horizontal ? j * src.W + i : i * src.W + j) * 3;
                    acc[0] += src.Px[s] * wt;
                    acc[1] += src.Px[s + 1] * wt;
                    acc[2] += src.Px[s + 2] * wt;
                }
                var d = (horizontal ? j * size + o : o * src.W + j) * 3;
                for (var k = 0; k < 3; k++)
                {
                    outImg.Px[d + k] = (byte)Math.Clamp((int)Math.Round(acc[k] / norm), 0, 255);
                }
            }
        }
        return outImg;
    }

    /// <summary>ImageOps.fit: scale until both dimensions cover, then centre-crop. No distortion.</summary>
    public Rgb Fill(int w, int h)
    {
        // The larger ratio makes both sides cover the target: 512x512 into 600x900 gives scale
        // 1.7578125, a 900x900 image, cropped from x 150.
        var scale = Math.Max((double)w / W, (double)h / H);
        var big = Resize((int)Math.Ceiling(W * scale), (int)Math.Ceiling(H * scale));
        return big.Crop((big.W - w) / 2, (big.H - h) / 2, w, h);
    }

    public Rgb Crop(int x0, int y0, int w, int h)
    {
        var outImg = new Rgb(w, h);
        for (var y = 0; y < h; y++)
        {
            // The region must lie inside this image.
            Array.Copy(Px, ((y0 + y) * W + x0) * 3, outImg.Px, y * w * 3, w * 3);
        }
        return outImg;
    }

    /// <summary>
    /// ImageFilter.GaussianBlur: PIL's three-pass box-blur approximation with edge
    /// replication, per channel.
    /// </summary>
    public Rgb Blur(double radius)
    {
        var outImg = new Rgb(W, H, (byte[])Px.Clone());
        // Box size for three passes approximating a Gaussian; wu passes use it and the rest use
        // ideal + 2. Radius 30: sqrt(3601) floors to 60, drops to odd 59, wu = round(-360 / -240)
        // = 2, so half-widths 29, 29, 30.
        var ideal = (int)Math.Floor(Math.Sqrt(12 * radius * radius / 3 + 1));
        if (ideal % 2 == 0)
        {
            ideal -= 1; // size is odd
        }
        var wu = (int)Math.Round((12 * radius * radius - 3 * ideal * ideal - 12 * ideal - 9) / (-4.0 * ideal - 4));
        for (var pass = 0; pass < 3; pass++)
        {
            var size = ((pass < wu ? ideal : ideal + 2) - 1) / 2;
            BoxAxis(outImg, size, horizontal: true);
            BoxAxis(outImg, size, horizontal: false);
        }
        return outImg;
    }

    static void BoxAxis(Rgb img, int half, bool horizontal)
    {
        if (half < 1)
        {
            return;
        }
        var len = horizontal ? img.W : img.H;
        var cross = horizontal ? img.H : img.W;
        // The line is copied because its pixels are overwritten while the window slides.
        var row = new int[len * 3];
        for (var c = 0; c < cross; c++)
        {
            for (var i = 0; i < len; i++)
            {
                var p = horizontal ? (c * img.W + i) * 3 : (i * img.W + c) * 3;
                row[i * 3] = img.Px[p];
                row[i * 3 + 1] = img.Px[p + 1];
                row[i * 3 + 2] = img.Px[p + 2];
            }
            for (var k = 0; k < 3; k++)
            {
                long sum = 0;
                var inv = 2 * half + 1;
                // Clamped indices repeat edge pixels, so the window for pixel 0 counts pixel 0
                // half + 1 times.
                for (var i = -half; i <= half; i++)
                {
                    sum += row[Math.Clamp(i, 0, len - 1) * 3 + k];
                }
                for (var i = 0; i < len; i++)
                {
                    var p = horizontal ? (c * img.W + i) * 3 : (i * img.W + c) * 3;
                    img.Px[p + k] = (byte)((sum + inv / 2) / inv);
                    // Moves the window one step, with index clamping again repeating the edges;
                    // adding inv / 2 above rounds to nearest.
                    sum += row[Math.Min(len - 1, i + half + 1) * 3 + k] - row[Math.Max(0, i - half) * 3 + k];
                }
            }
        }
    }

    /// <summary>Image.blend(color, t) with an opaque solid colour.</summary>
    public Rgb Blend(byte r, byte g, byte b, double t)
    {
        var outImg = new Rgb(W, H);
        var c = new[] { r, g, b };
        for (var i = 0; i < Px.Length; i++)
        {
            // i % 3 picks the channel since Px interleaves R, G, B: t = 0.35 moves 200 toward 10
            // to 133.5, rounded to 134.
            outImg.Px[i] = (byte)Math.Clamp((int)Math.Round(Px[i] * (1 - t) + c[i % 3] * t), 0, 255);
        }
        return outImg;
    }

    /// <summary>Image.paste(src, box): direct, ignoring alpha, clipped to this image.</summary>
    public void Paste(Rgb src, int x0, int y0)
    {
        // Parts falling outside this image, including at negative offsets, are skipped pixel by
        // pixel.
        for (var y = 0; y < src.H; y++)
        {
            var dy = y0 + y;
            if (dy < 0 || dy >= H)
            {
                continue;
            }
            for (var x = 0; x < src.W; x++)
            {
                var dx = x0 + x;
                if (dx < 0 || dx >= W)
                {
                    continue;
                }
                Array.Copy(src.Px, (y * src.W + x) * 3, Px, (dy * W + dx) * 3, 3);
            }
        }
    }
}
