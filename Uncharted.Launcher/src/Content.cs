/*
 * Answers HTTP URL paths with bytes and a MIME type, or null for a 404. Get first cuts the query
 * and fragment, unescapes the path and moves the game's image, audio and save-picture paths onto
 * media/ and save/. It then picks a source by prefix: Local, the assembly's embedded resources,
 * Media or SavePicture. The host sets these callbacks as public fields, and a path whose callback
 * is unset answers null. Any exception is logged and also answers null.
 */
using System.Reflection;

namespace Uncharted.Launcher;

/// <summary>The launcher's own pages, media, save pictures and local files.</summary>
public sealed class Content
{
    public delegate byte[]? MediaSource(string kind, string name);   // "png"|"wav", name without extension

    private readonly Assembly asm = typeof(Content).Assembly;
    /// <summary>
    /// Keys are resource names with '\' turned to '/', matched without regard to case, so a URL
    /// path finds its embedded resource.
    /// </summary>
    private readonly Dictionary<string, string> names;

    public MediaSource? Media;
    public Func<int, byte[]?>? SavePicture;                          // slot -> jpeg
    public Func<string, string>? PageFilter;                         // shape index.html before it is served
    public Func<string, (byte[] Bytes, string Mime)?>? Local;

    public Content()
    {
        names = asm.GetManifestResourceNames().ToDictionary(
            n => n.Replace('\\', '/'), n => n, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Http URL path -> (bytes, mime), or null to answer 404.</summary>
    public (byte[] Bytes, string Mime)? Get(string path)
    {
        // For example "/ui/img/game/logo.png?v=2" becomes "ui/img/game/logo.png" and then
        // "media/png/logo.png", and "ui/img/save03.jpg" becomes "save/03.jpg".
        path = Uri.UnescapeDataString(path.Split('?', '#')[0]).TrimStart('/');
        // The pages keep the game's paths; map them onto this launcher's names.
        if (path.StartsWith("ui/img/game/", StringComparison.Ordinal))
            path = "media/png/" + path["ui/img/game/".Length..];
        else if (path.StartsWith("ui/audio/", StringComparison.Ordinal))
            path = "media/wav/" + path["ui/audio/".Length..];
        else if (path.StartsWith("ui/img/save", StringComparison.Ordinal) && path.EndsWith(".jpg"))
            path = "save/" + path["ui/img/save".Length..];

        try
        {
            if (path.StartsWith("local/", StringComparison.Ordinal))
                return Local?.Invoke(path["local/".Length..]);

            // The else belongs to the inner if, so an unknown ui/ path returns null at once.
            if (path.StartsWith("ui/", StringComparison.Ordinal))
                if (!names.TryGetValue(path, out var res)) return null;
                else
                {
                    using var s = asm.GetManifestResourceStream(res)!;
                    using var m = new MemoryStream();
                    s.CopyTo(m);
                    // Only index.html goes through PageFilter, decoded as UTF-8 and encoded again.
                    if (path == "ui/index.html" && PageFilter is not null)
                        return (System.Text.Encoding.UTF8.GetBytes(PageFilter(System.Text.Encoding.UTF8.GetString(m.ToArray()))), Mime(path));
                    return (m.ToArray(), Mime(path));
                }

            if (path.StartsWith("media/", StringComparison.Ordinal))         // media/png/<name>.png, media/wav/<name>.wav
            {
                var p = path.Split('/');
                // A deeper path such as media/png/a/b.png needs exactly three parts, so it answers
                // null.
                if (p.Length != 3 || Media is null) return null;
                var b = Media(p[1], Path.GetFileNameWithoutExtension(p[2]));
                // Any kind other than "png" is served as audio/wav.
                return b is null ? null : (b, p[1] == "png" ? "image/png" : "audio/wav");
            }

            if (path.StartsWith("save/", StringComparison.Ordinal) && SavePicture is not null)
            {
                var slot = Path.GetFileNameWithoutExtension(path);
                // Only the first two characters are parsed: "03" gives slot 3 and "7" gives 7,
                // while a non-numeric name falls through to null.
                if (int.TryParse(slot[..Math.Min(2, slot.Length)], out var n))
                {
                    var b = SavePicture(n);
                    return b is null ? null : (b, "image/jpeg");
                }
            }
        }
        catch (Exception e) { Log.Write("content " + path + ": " + e.Message); }
        return null;
    }

    /// <summary>
    /// Matches the extension without regard to case, and an unlisted one is served as
    /// application/octet-stream.
    /// </summary>
    private static string Mime(string p) => Path.GetExtension(p).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".svg" => "image/svg+xml",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        ".wav" => "audio/wav",
        ".json" => "application/json",
        _ => "application/octet-stream",
    };
}
