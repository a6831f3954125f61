namespace Uncharted.Logic;

/// <summary>
/// Steam library grid artwork made from a game's own icon.
/// </summary>
public static class SteamArt
{
    /// <summary>
    /// A portrait/landscape tile: the icon cover-cropped, blurred and darkened as the
    /// background, with the icon as a centred square on top.
    /// </summary>
    public static Rgb Framed(Rgb art, int w, int h)
    {
        // Blur grows with the tile (600x900 gives radius 30); the blend pulls 35% toward
        // near-black.
        var tile = art.Fill(w, h).Blur(Math.Max(w, h) / 30.0).Blend(10, 8, 6, 0.35);
        var side = Math.Min(w, h);
        // The icon fills the short side: on 920x430 it is a 430 square placed at x = 245.
        tile.Paste(art.Resize(side, side), (w - side) / 2, (h - side) / 2);
        return tile;
    }

    /// <summary>
    /// Writes the portrait, landscape and hero tiles for a shortcut from the game's
    /// sce_sys/icon0.png; the hero tile uses sce_sys/pic1.png when it is present.
    /// No icon, no artwork: Steam draws the default.
    /// </summary>
    public static List<string> Write(string gameDir, string gridDir, uint appId)
    {
        var art = Rgb.ReadPng(Path.Combine(gameDir, "sce_sys", "icon0.png"));
        if (art == null)
        {
            // Empty means nothing was written and gridDir was not created.
            return [];
        }
        Directory.CreateDirectory(gridDir);
        var wide = Rgb.ReadPng(Path.Combine(gameDir, "sce_sys", "pic1.png"));
        // Makers are deferred so that only the tile being written is rendered, and the hero never
        // frames the icon when pic1.png decodes.
        List<(string File, Func<Rgb> Make)> tiles = [
            ($"{appId}p.png", () => Framed(art, 600, 900)),
            ($"{appId}.png", () => Framed(art, 920, 430)),
            ($"{appId}_hero.png", () => wide != null ? wide.Fill(1920, 620) : Framed(art, 1920, 620))
        ];
        var written = new List<string>();
        foreach (var (file, make) in tiles)
        {
            var target = Path.Combine(gridDir, file);
            // Existing files with these names are overwritten.
            File.WriteAllBytes(target, make().ToPng());
            written.Add(target);
        }
        return written;
    }
}
