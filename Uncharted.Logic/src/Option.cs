using System.Text.Json.Nodes;

namespace Uncharted.Logic;

/// <summary>One row of <c>options.json</c> (Python <c>Option</c>).</summary>
public sealed class Option
{
    public required string Key;
    public required string Launcher;
    public required string Kind;
    public required string Default;
    public required string Page;
    public required string Section;
    public required string Label;
    public required string Desc;
    public required string Row;
    public required string When;
    public required bool Live;
    public required List<(string Value, string Label)> Values;
    public (double Min, double Max, double Step, string Unit)? Slider;

    /// <summary>The name written into the settings file (Python <c>Option.env</c>).</summary>
    public required List<string> Env;
    /// <summary>The games (ids, tools) compared value by value (Python <c>Option.games</c>).</summary>
    public required List<string> Games;
    /// <summary>Sets of options travelling together, value by value (Python <c>Option.sets</c>).</summary>
    public required Dictionary<string, Dictionary<string, string>> Sets;

    /// <summary>
    /// Any other Kind is normalised as text.
    /// </summary>
    public const string Toggle = "toggle";
    public const string Choice = "choice";
    public const string SliderKind = "slider";
    public const string Text = "text";

    /// <summary>The stored form of a value, or null when it does not fit (Python <c>Option.normal</c>). A boolean
    /// counts as a value read from the file (settings.json may carry JSON booleans), so it keeps its truth meaning.</summary>
    public string? Normal(object? value)
    {
        // null becomes "None", as Python's str(None).
        var raw = value switch
        {
            bool b => b ? "1" : "0", // read from the file: keep the truth, not the word
            null => "None",
            double d => PyStr(d),
            JsonValue jv when jv.TryGetValue<bool>(out var b) => b ? "1" : "0", // settings.json is read into JSON nodes
            _ => value.ToString() ?? "",
        };
        // Every kind is trimmed, text included.
        raw = raw.Trim();
        switch (Kind)
        {
            case Toggle:
                // Case-insensitive: " On " gives "1"; any other word gives null.
                return raw.ToLowerInvariant() switch { "1" or "true" or "on" => "1", "0" or "false" or "off" => "0", _ => null };
            case Choice:
                // Exact, case-sensitive match after trimming.
                if (Values.Any(x => x.Value == raw)) return raw;
                // a slider's pick may be off its grid (an imported file); any number within the range is kept
                if (Slider is (var min, var max, _, _) && Store.Number(raw) is { } picked
                    && min <= Py.Float(picked) && Py.Float(picked) <= max)
                    return picked;
                return null;
            case SliderKind:
                if (Store.Number(raw) is not { } num) return null;
                // A slider option must carry Slider; without it Value throws.
                var (lo, hi, _, _) = Slider!.Value;
                // Unlike a choice, an out-of-range number is not rejected here; it goes through
                // Py.Clamp with the bounds.
                return Store.Number(Py.Clamp(lo, hi, Py.Float(num)!.Value));
            default:
                // The stored value holds no line break: "a\r\nb" becomes "a  b".
                return raw.Replace('\n', ' ').Replace('\r', ' ');
        }
    }

    /// <summary>Python's <c>str(float)</c>: repr for normal values but <c>3.0</c> for integral ones, which
    /// round-trip-repr renders as <c>3</c>.</summary>
    public static string PyStr(double d) =>
        double.IsFinite(d) && d == Math.Floor(d) && Math.Abs(d) < 1e16
            ? d.ToString("F1", Py.Inv)
            : d.ToString("R", Py.Inv);

    /// <summary>The activation condition in pairs (Python <c>Option.conditions</c>).</summary>
    public IEnumerable<(string Key, string Value, bool Equal)> Conditions()
    {
        // Empty entries are skipped: "a=1,,b!=2" gives (a, 1, true) and (b, 2, false).
        foreach (var cond in When.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Every entry needs an '='; the value after the first one may itself hold '='.
            var eq = cond.IndexOf('=');
            var lhs = cond[..eq];
            var rhs = cond[(eq + 1)..];
            if (lhs.EndsWith('!')) yield return (lhs[..^1], rhs, false);
            else yield return (lhs, rhs, true);
        }
    }
}
