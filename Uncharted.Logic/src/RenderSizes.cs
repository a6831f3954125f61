using System.Text.Json.Nodes;

namespace Uncharted.Logic;

/// <summary>
/// The window, fullscreen and internal render sizes the launcher hands
/// to the game.
/// </summary>
public static class RenderSizes
{
    private static JsonObject R => Tables.OptionsJson["render"]!.AsObject();

    /// <summary>
    /// A missing key gives 0.
    /// </summary>
    private static double Map(string table, string key) =>
        R[table]![key] is { } n ? (double)n : 0;

    /// <summary>
    /// A table is either an object keyed by choice or an array of choice strings.
    /// </summary>
    private static bool In(string table, string key) =>
        R[table] is JsonObject o ? o.ContainsKey(key) : R[table]!.AsArray().Any(n => (string?)n == key);

    /// <summary>
    /// The size the game draws to: the chosen fullscreen mode (or the
    /// desktop) when fullscreen is on and the display is known, otherwise
    /// the saved window size, 1920x1080 when there is none.
    /// </summary>
    public static (int Width, int Height) OutputSize
        (IReadOnlyDictionary<string, string> values, (int Width, int Height, int Hz)? display)
    {
        if (values.GetValueOrDefault("fullscreen") == "1" && display is { } d)
            return FullscreenSize(values.GetValueOrDefault("fullscreen_resolution"),
                                  (d.Width, d.Height));
        var size = values.GetValueOrDefault("window_size") is { Length: > 0 } w ? w : "1920x1080";
        var parts = size.Split('x');
        // A window size that does not parse as "WxH" falls back to 1920x1080.
        return parts.Length == 2 && int.TryParse(parts[0], out var x)
                                 && int.TryParse(parts[1], out var y)
            ? (x, y) : (1920, 1080);
    }

    /// <summary>Width and height from "WxH", both positive, or null.</summary>
    public static (int X, int Y)? ParseSize(string? text)
    {
        // "1920x1080" gives (1920, 1080). "1920", "0x720" and null give null.
        var parts = (text ?? "").Split('x');
        return parts.Length == 2 && int.TryParse(parts[0], out var x)
                                 && int.TryParse(parts[1], out var y)
                                 && x > 0 && y > 0 ? (x, y) : null;
    }

    /// <summary>
    /// The chosen fullscreen mode when it parses and lies between 640x360
    /// and the desktop size, otherwise the desktop.
    /// </summary>
    public static (int Width, int Height) FullscreenSize(string? choice, (int Width, int Height) desktop) =>
        ParseSize(choice == null || choice == "desktop" ? null : choice) is { } pair
            && 640 <= pair.X && pair.X <= desktop.Width
            && 360 <= pair.Y && pair.Y <= desktop.Height
            ? pair : desktop;

    /// <summary>
    /// The Graphics page's fullscreen resolutions, sorted and narrowed to
    /// those the current display can show.
    /// </summary>
    public static List<string> FullscreenResolutions
        (List<(int Width, int Height)> modes, (int Width, int Height)? desktop)
    {
        // Every entry after the first must parse as "WxH"; ParseSize(...)!.Value throws otherwise.
        var all = Store.ByKey["fullscreen_resolution"].Values.Select(v => v.Value).ToList();
        // The first entry stays first; the rest by width, then height,
        // then their place in the table.
        var wanted = all.Skip(1).Select((v, i) => (v, i)).Select(e => (e.v, Size: ParseSize(e.v)!.Value, e.i)).ToList();
        // With no desktop known, nothing is removed.
        if (desktop is { } limit)
            wanted.RemoveAll(x => x.Size.X > limit.Width || x.Size.Y > limit.Height);
        wanted = wanted.OrderBy(x => x.Size.X).ThenBy(x => x.Size.Y).ThenBy(x => x.i).ToList();
        return new[] { all[0] }.Concat(wanted.Select(x => x.v)).ToList();
    }

    /// <summary>
    /// The render height alignment from an environment value: 2, 4, 8, 16
    /// or 32, otherwise 4.
    /// </summary>
    public static int RenderHeightAlign(string? env) =>
        env is "2" or "4" or "8" or "16" or "32" ? int.Parse(env!) : 4;

    /// <summary>
    /// What the renderer is asked for, as (internal, recorded), or null for
    /// the game's own choice. "auto" means native unless the card is
    /// small; the internal size is kept within the render pixel budget.
    /// </summary>
    public static (string Internal, string Record)? Compute
        (string? choice, (int W, int H) output, Func<bool> smallCard, int align = 4)
    {
        // No choice means "1080".
        choice = string.IsNullOrEmpty(choice) ? "1080" : choice!;
        if (choice == "auto")
        {
            if (smallCard())
                return null;
            choice = "native";
        }
        // The 4K choices have a bigger pixel budget than the rest.
        var pixelsMax = (In("4k", choice) || In("4k_upscaled", choice))
            ? (double)R["pixels_max_big"]! : (double)R["pixels_max"]!;
        double w = output.W, h = output.H;

        // The 4K choices go through as they are, with no budget or alignment applied.
        if (In("4k", choice))
            return (choice, choice);

        double dw, dh;
        if (In("4k_upscaled", choice))
        {
            // An output wider than 2:1 is taken as 3840x1600, any other
            // as 3840x2160.
            if (w / Math.Max(1, h) > 2)
            {
                w = 3840;
                h = 1600;
            }
            else
            {
                w = 3840;
                h = 2160;
            }
            var m = Map("4k_upscaled", choice);
            // With a factor of 2, 3840x2160 gives a 1920x1080 source.
            dw = w / m;
            dh = h / m;
        }
        else if (In("supersampled", choice))
        {
            // The output grows by up to 1.5, within the supersampling pixel
            // budget, its width a multiple of 8 and its height even; the
            // source is the original output times the table's factor.
            var ssw = w;
            var ssh = h;
            // With a large enough budget f is 1.5, and 1920x1080 grows to 2880x1620 (2880 is a
            // multiple of 8).
            var f = Math.Min
                (1.5, Math.Sqrt((double)R["supersampled_pixels_max"]! / (ssw * ssh)));
            w = (int)(ssw * f) / 8 * 8;
            h = (int)Math.Round(ssh * f / 2) * 2;
            dw = ssw * Map("supersampled", choice);
            dh = ssh * Map("supersampled", choice);
        }
        else if (In("scales", choice))
        {
            // The output divided by the named scale.
            var m = Map("scales", choice);
            dw = w / m;
            dh = h / m;
        }
        else
        {
            var parts = choice.Split('x');
            if (parts.Length != 2 || !int.TryParse(parts[0], out var pw)
                                  || !int.TryParse(parts[1], out var ph))
                return null;
            // A literal "WxH" choice is the source size as written; anything else not in a table
            // gives null.
            dw = pw;
            dh = ph;
        }
        // Scaled down, keeping the aspect, to the pixel budget.
        if (dw * dh > pixelsMax)
        {
            // Both sides are scaled by the square root, so the aspect holds. A 3840x2160 source
            // (8,294,400 pixels) under a budget of 2,073,600 gets f = 0.5 and becomes 1920x1080.
            var f = Math.Sqrt(pixelsMax / (dw * dh));
            dw *= f;
            dh *= f;
        }
        // A height within 16 lines of 1080 snaps to 1080 (except for
        // native without 32-line alignment); otherwise it is rounded to the
        // alignment, to the nearest step for 32 and down for the rest.
        var height = align == 32 ? (Math.Abs(dh - 1080) < 16 ? 1080 : Math.Max(32, (int)Math.Round(dh / 32) * 32))
                                 : (choice != "native" && Math.Abs(dh - 1080) < 16 ? 1080 : Math.Max(align, (int)dh / align * align));
        // The internal width, a multiple of 16.
        int internalWidth = (int)dw / 16 * 16;
        // Too small, or plain 1080p on a 1080p output: left to the game.
        if (internalWidth < 640 || height < 360
            || (internalWidth == 1920 && height == 1080 && w == 1920 && h == 1080))
            return null;
        // Record is the output size, which the 4k_upscaled and supersampled branches replace.
        return ($"{internalWidth}x{height}", $"{(int)w}x{(int)h}");
    }
}
