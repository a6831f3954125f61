/*
 * Collects frame-rate samples from log lines that are passed to Line one at a time, counting only
 * lines after the start marker. Result summarizes a copy of the samples taken under the same lock,
 * so the two calls may run on different threads.
 */
using System.Text.RegularExpressions;

namespace Uncharted.Logic;

public sealed record SpeedResult(int Windows, double? Avg, double? Low, double? Worst);

public sealed class SpeedCheck
{
    private static readonly Regex FpsLine = new(@"^Frame rate: ([\d.]+) FPS, slowest frame ([\d.]+) ms");
    /// <summary>
    /// Each pair holds one line's FPS and its slowest-frame time in milliseconds.
    /// </summary>
    private readonly List<(double Fps, double Slow)> samples = [];
    private bool started;

    /// <summary>Returns the frame rate of an FPS line once the game code has started, otherwise null.</summary>
    public string? Line(string line)
    {
        // The marker line itself still returns null; only the lines after it are matched.
        lock (samples)
        {
            // Lines before the game code starts are ignored.
            if (!started)
            { started = line.Contains("Entering original x86-64 code"); return null; }

            var m = FpsLine.Match(line);
            if (m == null || !m.Success) return null;
            samples.Add((double.Parse(m.Groups[1].Value, Py.Inv), double.Parse(m.Groups[2].Value, Py.Inv)));
            return m.Groups[1].Value;
        }
    }

    public SpeedResult Result()
    {
        List<(double Fps, double Slow)> all;
        lock (samples) all = [.. samples];
        // With three samples the first is dropped and two remain; with one or two samples, all are
        // kept.
        var rest = all.Count > 2 ? all.Skip(1).ToList() : all;          // shader-misses
        // Low is the smallest FPS and Worst the largest slowest-frame time, each rounded to one
        // decimal.
        return rest.Count == 0 ? new(0, null, null, null)
            : new(rest.Count, Math.Round(rest.Average(x => x.Fps), 1), Math.Round(rest.Min(x => x.Fps), 1), Math.Round(rest.Max(x => x.Slow), 1));
    }
}
