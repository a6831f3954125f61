using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Uncharted.Logic;

/// <summary>
/// Semantics CPython has and .NET doesn't: Python's spellings for floats, tuple comparison,
/// clamping and line splitting.
/// </summary>
public static class Py
{
    /// <summary>
    /// Every parse and format in this class uses the invariant culture, so a decimal comma in the
    /// user's locale never changes results.
    /// </summary>
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>float("1e3", "INF", "nan", "1_000") and neighbours; null on failure.</summary>
    public static double? Float(string text)
    {
        if (text == null)
        {
            return null;
        }
        var s = text.Trim();
        // Underscores are accepted only between other characters, as in "1_000", and are removed
        // before parsing.
        if (s.Contains('_'))
        {
            // Python forbids leading/trailing underscores and double underscores.
            if (s.StartsWith('_') || s.EndsWith('_') || s.Contains("__"))
            {
                return null;
            }
            s = s.Replace("_", "");
        }
        // Signs are dropped only for the name check, so "-inf", "+nan" and "INFINITY" match; the
        // sign itself is read from s.
        var l = s.ToLowerInvariant().TrimStart('+', '-');
        if (l is "inf" or "infinity")
        {
            return s.StartsWith('-') ? double.NegativeInfinity : double.PositiveInfinity;
        }
        if (l == "nan")
        {
            return double.NaN;
        }
        // Whitespace-only input ends up here as an empty string and gives null.
        if (s.Length == 0)
        {
            return null;
        }
        return double.TryParse(s, NumberStyles.Float, Inv, out var d) ? d : null;
    }

    /// <summary>Python repr-style float text for fixed decimals; "inf"/"nan" like Python.</summary>
    public static string Fixed(double value, int digits)
    {
        if (double.IsPositiveInfinity(value))
        {
            return "inf";
        }
        if (double.IsNegativeInfinity(value))
        {
            return "-inf";
        }
        if (double.IsNaN(value))
        {
            return "nan";
        }
        return value.ToString("F" + digits, Inv);
    }

    /// <summary>Python tuple of int() for every digit run.</summary>
    public static List<long> VersionTuple(string text)
    {
        var parts = new List<long>();
        foreach (Match m in Regex.Matches(text ?? "", @"\d+"))
        {
            // A digit run too long for a long saturates to long.MaxValue, so
            // "1.99999999999999999999" gives [1, MaxValue] and sorts above any ordinary component.
            parts.Add(long.TryParse(m.Value, out var n) ? n : long.MaxValue);
        }
        return parts;
    }

    /// <summary>Python list comparison for numeric tuples: prefix is smaller.</summary>
    public static int CompareTuples(IReadOnlyList<long> a, IReadOnlyList<long> b)
    {
        for (var i = 0; i < Math.Min(a.Count, b.Count); i++)
        {
            if (a[i] != b[i])
            {
                return a[i].CompareTo(b[i]);
            }
        }
        // With equal common elements the shorter tuple is smaller: [1, 2] < [1, 2, 0].
        return a.Count.CompareTo(b.Count);
    }

    /// <summary>Python's min(high, max(low, v)) shape without .NET's NaN behaviour for max.</summary>
    public static double Clamp(double low, double high, double v)
    {
        // Comparisons with NaN are false, so Clamp(0, 1, NaN) gives 0.
        var lower = v > low ? v : low; // max(): NaN gives low, like Python.
        return lower < high ? lower : high;
    }

    /// <summary>str.split() with no separator: whitespace splitting.</summary>
    public static string[] Split(string text)
    {
        // A null separator array splits on every char.IsWhiteSpace character, and empty entries
        // are dropped, so runs and edge whitespace produce nothing.
        return (text ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Python str.splitlines: \r\n counts once, and \v \f \x1c-\x1e \x85 \u2028 \u2029 end lines.</summary>
    public static string[] Lines(string text)
    {
        var lines = new List<string>();
        var current = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '\n' or '\v' or '\f' or '\r' or '\x1c' or '\x1d' or '\x1e' or '\x85' or '\u2028' or '\u2029')
            {
                // "\r\n" is consumed as one terminator; a lone "\r" still ends a line.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                lines.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        // A trailing terminator adds no empty last line: "a\n" gives ["a"], and "" gives an empty
        // array.
        if (current.Length > 0)
        {
            lines.Add(current.ToString());
        }
        return lines.ToArray();
    }

    /// <summary>str.strip(): whitespace from both ends.</summary>
    public static string Strip(string s) => (s ?? "").Trim();
}
