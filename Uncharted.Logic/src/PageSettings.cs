/*
 * Decides whether a value a launcher page sends for a key may be kept, going by the key's group:
 * true-or-false keys, numbers held to a range, folder paths, and five keys with rules of their
 * own. Keys lists every key Accept has a branch for, so the two change together. Accept returns
 * true with why left null, or false with why set to a short reason, and a key in no group is
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Uncharted.Logic;

// The settings the launcher's own pages set that have no place in the option table, and the check
// each value has to pass before it is kept.
public static class PageSettings
{
    // The longest text a folder or variable setting may hold.
    private const int MaxText = 4096;

    /// <summary>
    /// Keys whose value must be a JSON true or false.
    /// </summary>
    private static readonly HashSet<string> Bools = new()
    {
        "rail_wide", "notes_hide_after_update", "launcher_music", "prep_unknown_versions", "check_updates",
        "show_test_builds", "close_on_play", "play_main_menu", "mouse_look", "mouse_invert_y", "pad_invert_y",
        "pad_vibration",
    };

    /// <summary>
    /// Each range includes both ends, since Accept compares with &gt;= and &lt;=.
    /// </summary>
    private static readonly Dictionary<string, (double Min, double Max)> Numbers = new()
    {
        ["mouse_sensitivity"] = (0.1, 10), ["mouse_aim_sensitivity"] = (0.25, 4),
        ["mouse_vertical"] = (0.25, 4), ["mouse_camera_vertical"] = (0.25, 8),
        ["walk_speed"] = (50, 100), ["pad_vibration_strength"] = (0, 100), ["launcher_music_volume"] = (0, 100),
    };

    private static readonly HashSet<string> Folders = new()
    {
        "game_dir", "game_dir_u1", "game_dir_u2", "game_dir_u3", "user_dir",
    };

    public static IEnumerable<string> Keys => Bools.Concat(Numbers.Keys).Concat(Folders).Concat(new[]
    {
        "start", "launcher_text_size", "key_bindings", "pad_bindings", "extra_env",
    });

    public static bool Accept(string key, JsonNode value, out string why)
    {
        why = null;
        // The value's text when it holds a string, else null; the folder, start, text size and
        // extra_env checks go by it.
        string? text = value is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        if (Bools.Contains(key))
        {
            if (value is JsonValue bv && bv.TryGetValue<bool>(out _))
            {
                return true;
            }
            why = "not true or false";
        }
        else if (Numbers.TryGetValue(key, out var range))
        {
            // NaN fails both range comparisons, so a value that is neither a number nor numeric
            // text is refused.
            double n = double.NaN;
            // A JSON number is used as it is; otherwise its text is parsed in the invariant
            // culture, so "1.5" for mouse_sensitivity gives 1.5, within 0.1 to 10, and is kept,
            // while "1,5" fails to parse.
            if (value is JsonValue nv && !nv.TryGetValue<double>(out n))
            {
                n = text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : double.NaN;
            }
            if (n >= range.Min && n <= range.Max)
            {
                return true;
            }
            why = $"not a number from {range.Min} to {range.Max}";
        }
        else if (Folders.Contains(key))
        {
            // A blank value passes so the setting can be emptied; any other text must be a fully
            // qualified path once trimmed, and no control characters may appear.
            if (text != null && text.Length <= MaxText && !text.Any(char.IsControl)
                && (text.Trim().Length == 0 || Path.IsPathFullyQualified(text.Trim())))
            {
                return true;
            }
            why = "not a folder's full path";
        }
        else if (key == "start")
        {
            if (text != null && Tables.GameKeys.Contains(text))
            {
                return true;
            }
            why = "not a game";
        }
        else if (key == "launcher_text_size")
        {
            if (text == "" || text == "large" || text == "larger")
            {
                return true;
            }
            why = "not a text size";
        }
        else if (key == "key_bindings" || key == "pad_bindings")
        {
            // At most 256 entries, each with a key and a string value of at most 64 characters; an
            // array or a non-string value is refused.
            if (value is JsonObject o && o.Count <= 256 && o.All(kv => kv.Key.Length <= 64
                && kv.Value is JsonValue vv && vv.TryGetValue<string>(out var name) && name.Length <= 64))
            {
                return true;
            }
            why = "not a list of bindings";
        }
        else if (key == "extra_env")
        {
            // Any character but NUL, CR and LF may appear, which keeps the value to one line.
            if (text != null && text.Length <= MaxText && !text.Any(c => c is '\0' or '\n' or '\r'))
            {
                return true;
            }
            why = "not one line of variables";
        }
        else
        {
            why = "not a setting the page sets";
        }
        return false;
    }
}
