using System.Text.Json.Nodes;

namespace Uncharted.Logic;

/// <summary>Remember where the window was so it comes back on the same screen, with the same capture mapping.</summary>
public static class WindowPlace
{
    /// <summary>A rectangle in desktop coordinates: left, top, right, bottom.</summary>
    public readonly record struct Rect(int L, int T, int R, int B)
    {
        /// <summary>
        /// Edges count as inside, so a rectangle contains itself.
        /// </summary>
        public int W => R - L;
        public int H => B - T;
        public bool Contains(Rect o) => o.L >= L && o.T >= T && o.R <= R && o.B <= B;
        /// <summary>
        /// Strict comparisons: rectangles that only share an edge do not intersect.
        /// </summary>
        public bool Intersects(Rect o) => o.L < R && o.R > L && o.T < B && o.B > T;
    }

    /// <summary>One display: bounds, usable area (minus taskbar), DPI, and whether it is the primary.</summary>
    public readonly record struct Monitor(Rect Bounds, Rect Work, int Dpi, bool Primary);

    /// <summary>The saved per-system record: top-left of the window, the monitor it was on, its DPI.</summary>
    public sealed record Saved(int X, int Y, Rect MonitorBounds, int Dpi);

    /// <summary>Read `window_place` from a system settings object, or null when absent/unreadable.</summary>
    public static Saved? Read(JsonObject s)
    {
        if (s["window_place"] is not JsonObject p)
            return null;
        // A missing x, y or monitor entry, a non-array monitor or a non-integer value throws and
        // comes back as null. Only dpi has a default, 96.
        try
        {
            var m = p["monitor"]!.AsArray();
            return new(
                (int)p["x"]!,
                (int)p["y"]!,
                new((int)m[0]!, (int)m[1]!, (int)m[2]!, (int)m[3]!),
                (int)(p["dpi"] ?? 96));
        }
        catch
        {
            return null;
        }
    }

    public static JsonObject ToJson(Saved p) =>
        new()
        {
            ["x"] = p.X,
            ["y"] = p.Y,
            ["dpi"] = p.Dpi,
            ["monitor"] = new JsonArray(p.MonitorBounds.L, p.MonitorBounds.T, p.MonitorBounds.R, p.MonitorBounds.B),
        };

    /// <summary>
    /// Size of the window for a given display: 1280x800 scaled by that display's DPI, clamped so it fits the work area.
    /// </summary>
    public static (int Width, int Height) SizeOn(Monitor m, int width = 1280, int height = 800)
    {
        // At 144 DPI the scale is 1.5, but a 1040-high work area caps it at 1040*0.92/800 = 1.196,
        // giving 1530x956 after truncation.
        var scale = m.Dpi / 96.0;
        scale = Math.Min(scale, Math.Min(m.Work.W * 0.92 / width, m.Work.H * 0.92 / height));
        return ((int)(width * scale), (int)(height * scale));
    }

    /// <summary>
    /// Where to put the window now: back where it was if that display is still connected and the spot is on it,
    /// else centred on the primary display.
    /// </summary>
    public static (Rect Place, bool Restored) Choose(
        Saved? saved,
        IReadOnlyList<Monitor> monitors,
        int width = 1280,
        int height = 800)
    {
        // FirstOrDefault yields a default Monitor with Primary false, which is how a missing
        // primary is detected below.
        var primary = monitors.FirstOrDefault(m => m.Primary);
        if (monitors.Count == 0)
            primary = new Monitor(new(0, 0, 1920, 1080), new(0, 0, 1920, 1040), 96, true);
        else if (!primary.Primary)
            primary = monitors[0];

        if (saved != null)
            foreach (var m in monitors)
            {
                // The saved top-left must lie on this display, with right and bottom edges
                // excluded. The saved monitor rectangle and DPI play no part.
                if (saved.X < m.Bounds.L || saved.X >= m.Bounds.R || saved.Y < m.Bounds.T || saved.Y >= m.Bounds.B)
                    continue;
                var (w, h) = SizeOn(m, width, height);
                var spot = new Rect(saved.X, saved.Y, saved.X + w, saved.Y + h);
                // The whole window, at this display's size, must fit the work area, or the primary
                // fallback is used.
                if (m.Work.Contains(spot))
                    return (spot, true);
            }

        var (width2, height2) = SizeOn(primary, width, height);
        var x = primary.Work.L + (primary.Work.W - width2) / 2;
        var y = primary.Work.T + (primary.Work.H - height2) / 2;
        return (new(x, y, x + width2, y + height2), false);
    }
}
