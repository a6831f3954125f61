using System.Text;
using System.Text.Json.Nodes;

namespace Uncharted.Logic;

/// <summary>The player's controls, which the game reads from input.ini and may rewrite when the player rebinds
/// in the game.</summary>
public static class Controls
{
    /// <summary>The mouse and pad settings the game takes from the <c>[options]</c> section, under the settings' own
    /// names.</summary>
    private static readonly string[] Options =
    [
        "mouse_look", "mouse_sensitivity", "mouse_aim_sensitivity", "mouse_vertical", "mouse_camera_vertical",
        "mouse_invert_y", "pad_invert_y", "walk_speed",
    ];

    /// <summary>The keyboard's bindings, {action: key}.</summary>
    public static Dictionary<string, string> KeyBindings(JsonObject s) => Bindings("key_defaults", s, "key_bindings");

    /// <summary>The pad's bindings, {button: action}.</summary>
    private static Dictionary<string, string> PadBindings(JsonObject s) => Bindings("pad_defaults", s, "pad_bindings");

    /// <summary>The table's defaults with the player's own bindings laid over them.</summary>
    private static Dictionary<string, string> Bindings(string table, JsonObject s, string setting)
    {
        var map = Tables.Launcher[table]!.AsObject().ToDictionary(kv => kv.Key, kv => (string)kv.Value!);
        if (s[setting] is JsonObject own)
            foreach (var (k, v) in own) map[k] = (string)v!;
        return map;
    }

    /// <summary>Writes input.ini from the settings and returns its path.</summary>
    public static string WriteInputIni(Paths p, JsonObject s)
    {
        var text = new StringBuilder("[keyboard]\n");
        foreach (var (action, key) in KeyBindings(s)) text.Append($"{action}={key}\n");
        text.Append("\n[pad]\n");
        foreach (var (button, action) in PadBindings(s)) text.Append($"{button}={action}\n");
        text.Append("\n[options]\n");
        foreach (var name in Options)
        {
            // A setting the settings do not hold is left to the game's own default.
            if (s[name] is not { } node) continue;
            // On/off as 1 or 0; numbers as the store writes them, whether the page sent a number or its text.
            var value = Store.Plain(node) is bool on ? (on ? "1" : "0") : Store.Number(Store.Plain(node));
            if (value != null) text.Append($"{name}={value}\n");
        }
        text.Append($"pad_vibration_strength={VibrationStrength(s)}\n");
        var path = p.InputIniPath;
        Store.WriteAtomic(path, text.ToString());
        return path;
    }

    /// <summary>Takes into the settings each binding the game wrote into input.ini that differs from them; returns
    /// the names taken (none when there is no file).</summary>
    public static List<string> ImportGameControls(Paths p, JsonObject s)
    {
        var taken = new List<string>();
        var text = Store.ReadStoreText(p.InputIniPath);
        if (text is null) return taken;
        Dictionary<string, string>? now = null;
        string setting = "";
        foreach (var raw in Py.Lines(text))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                // Only the two binding sections are read; [options] follows the launcher's settings.
                (now, setting) = line switch
                {
                    "[keyboard]" => (KeyBindings(s), "key_bindings"),
                    "[pad]" => (PadBindings(s), "pad_bindings"),
                    _ => (null, ""),
                };
                continue;
            }
            var pos = line.IndexOf('=');
            if (now is null || pos < 0 || line.StartsWith('#')) continue;
            var (name, value) = (line[..pos].Trim(), line[(pos + 1)..].Trim());
            if (now.GetValueOrDefault(name) == value) continue;
            if (s[setting] is not JsonObject own) s[setting] = own = new JsonObject();
            own[name] = value;
            taken.Add(name);
        }
        return taken;
    }

    /// <summary>The pad's vibration strength, 0 to 100; 0 while vibration is off.</summary>
    public static int VibrationStrength(JsonObject s) =>
        s["pad_vibration"] is { } on && Store.Plain(on) is true
            ? (int)Math.Round(Py.Float(GameFiles.Str(s, "pad_vibration_strength")) ?? 0)
            : 0;
}
