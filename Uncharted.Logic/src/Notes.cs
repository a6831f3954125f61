namespace Uncharted.Logic;

/// <summary>The release notes <c>release_notes</c> shows (Python <c>notes_dir</c> and <c>release_notes</c>).</summary>
public static class Notes
{
    /// <summary>The folder in front when both are there.</summary>
    public static string? Dir(Paths p)
    {
        // notes wins over docs/releases even when it holds no notes.
        foreach (var d in new[] { Path.Combine(p.PortDir, "notes"), Path.Combine(p.PortDir, "docs", "releases") })
            if (Directory.Exists(d)) return d;
        return null;
    }

    /// <summary>The newest <paramref name="limit"/> notes as dotted version and text, the drafts left out (Python <c>release_notes</c>).</summary>
    public static List<(string Version, string Text)> Read(Paths p, int limit = 5)
    {
        var dir = Dir(p);
        if (dir is null) return [];
        // "DRAFT" anywhere in the name, in any case, leaves a file out; equal versions fall back
        // to the name, descending, so the order is stable.
        var newest = Directory.EnumerateFiles(dir, "v*.md")
            .Where(f => !Path.GetFileName(f).ToUpperInvariant().Contains("DRAFT"))
            .Select(f => (V: Py.VersionTuple(Path.GetFileNameWithoutExtension(f)), File: f))
            .OrderByDescending(x => x.V, Comparer<List<long>>.Create(Py.CompareTuples))
            .ThenByDescending(x => x.File, StringComparer.Ordinal)
            .Take(limit);
        var notes = new List<(string, string)>();
        // The limit applies before reading, so a file that fails to read leaves fewer notes, not
        // the next older one.
        foreach (var (version, file) in newest)
        {
            try { notes.Add((string.Join('.', version), File.ReadAllText(file))); }
            catch (IOException) { } // vanished or in use between the walk and the read
        }
        return notes;
    }
}
