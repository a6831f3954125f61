namespace Uncharted.Logic;

using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>The card-art crop: normalizes what the browser sent, clamping every value.</summary>
public static class ArtCrop
{
    /// <summary>zoom 1..3, x and y 0..1, rounded to 4 places.</summary>
    public static JsonObject Normal(JsonNode? crop)
    {
        var o = crop as JsonObject;
        // Clamping happens before rounding: a zoom of 5 becomes 3, and an x of 0.123456 becomes
        // 0.1235. A missing or non-object crop gives zoom 1 with x and y at 0.5.
        return new JsonObject
        {
            ["zoom"] = Math.Round(Math.Clamp(Number(o?["zoom"], 1.0), 1, 3), 4),
            ["x"]    = Math.Round(Math.Clamp(Number(o?["x"], 0.5), 0, 1), 4),
            ["y"]    = Math.Round(Math.Clamp(Number(o?["y"], 0.5), 0, 1), 4)
        };
    }

    /// <summary>The card-art formats, by magic bytes: png, jpeg and webp.</summary>
    public static string? ImageKind(string path)
    {
        try
        {
            var b = new byte[12];
            using var f = File.OpenRead(path);
            // Anything shorter than 12 bytes is rejected, even when a png or jpeg header would
            // fit, because the webp test reads bytes 8 to 11.
            if (f.Read(b, 0, 12) < 12) return null;
            if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "png";                                                                     // 89 "PNG"
            if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "jpeg";
            // RIFF alone is not enough. Bytes 8 to 11 must also read WEBP.
            if (b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P') return "webp";
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Any kind other than png or webp maps to the jpeg type.
    /// </summary>
    public static string Mime(string kind) => kind switch { "png" => "image/png", "webp" => "image/webp", _ => "image/jpeg" };

    /// <summary>The shared JSON-number rule for the crop: a finite JSON number or a string that reads as one, else the default.
    /// Nulls, non-finite numbers, arrays and objects read as the default, never a guessed number.</summary>
    internal static double Number(JsonNode? n, double def)
    {
        // A typed number is tried first, then the value's text is parsed. The finiteness checks
        // keep NaN and infinity out, since Math.Clamp would pass NaN through.
        try { return n is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : n is JsonValue s && double.TryParse(s.ToString(), NumberStyles.Float, Py.Inv, out var e) && double.IsFinite(e) ? e : def; }
        catch (Exception) { return def; }
    }
}
