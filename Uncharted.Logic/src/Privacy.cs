using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Uncharted.Logic;

/// <summary>
/// What the launcher takes out of anything about to leave the computer:
/// the user's profile folder, the user name and the machine name. Log
/// texts and crash dumps share the one list of names.
/// </summary>
public sealed class Privacy
{
    /// <summary>
    /// Built once, on first use, by Current.
    /// </summary>
    private static Privacy current;
    private readonly Regex home;
    private readonly Regex user;
    private readonly Regex machine;
    private readonly string homeText;
    private readonly string[] binaryNames;

    // Not followed by a word character, a hyphen or a dotted extension:
    // a folder must not match inside a longer name ("bob" in "bobby",
    // "bob-old" or "bob.old").
    private const string End = @"(?![\w\-])(?!\.\w)";

    /// <summary>
    /// What every report is scrubbed of, from the running machine's own
    /// paths and names. Cached: the answers do not change while the launcher runs.
    /// </summary>
    public static Privacy Current => current ??= FromSystem();

    /// <summary>The text scrubbed of the user's profile folder and user name.</summary>
    public static string Clean(string text) => Current.Anonymise(text);

    /// <summary>
    /// <paramref name="homes"/> feed the path pattern and are replaced in
    /// the text by <paramref name="homePlaceholder"/>.
    /// </summary>
    public Privacy
        (IEnumerable<string> homes, string userName, string machineName, string homePlaceholder)
    {
        // The placeholder is used as a regex replacement, so Anonymise doubles each "$"; that way
        // "$HOME" goes in as written rather than as a group reference.
        homeText = homePlaceholder;
        // Longest first: one folder inside the other has to win over its
        // own head.
        var all = homes
            .Where(h => !string.IsNullOrWhiteSpace(h))
            .Select(h => h.TrimEnd('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            // A drive ("C:") or a server ("//host") is not a home: one of
            // those would match every path on that drive.
            .Where(h => h.Split('\\', '/').Count(s => s.Length > 0) >= 2)
            .OrderByDescending(h => h.Length)
            .ToList();
        // With no usable home left, home stays null and Anonymise skips the path step.
        if (all.Count > 0)
            home = new Regex
                ("(?:" + string.Join('|', all.Select(PathPattern)) + ")" + End,
                 RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The user name counts only as a path segment, right after a slash or backslash. The
        // machine name counts only after two, as a server name such as "\\name".
        user = NamePattern(userName, @"(?<=[\\/])");
        machine = NamePattern(machineName, @"(?<=[\\/]{2})");
        // These are the same rules as NamePattern. Longest first: with "ann" and "ann-pc", masking
        // "ann" first would leave "___-pc" and lose the longer match.
        binaryNames = new[] { userName, machineName }
            .Where(n => !string.IsNullOrWhiteSpace(n) && n.Length >= 2 && !Generic.Contains(n!))
            .Select(n => n!)
            .OrderByDescending(n => n.Length)
            .ToArray();
    }

    /// <summary>Masks the running machine's user and machine names in raw bytes.</summary>
    public static void MaskBinary(byte[] data) => Current.Mask(data);

    /// <summary>
    /// Overwrites each name, in UTF-8 and in UTF-16, wherever it occurs
    /// in the data, longest name first.
    /// </summary>
    public void Mask(byte[] data)
    {
        foreach (var name in binaryNames)
        {
            // The UTF-8 form covers plain and narrow text. Encoding.Unicode is UTF-16
            // little-endian, so "ab" becomes 61 00 62 00.
            MaskPattern(data, Encoding.UTF8.GetBytes(name), 1);
            MaskPattern(data, Encoding.Unicode.GetBytes(name), 2);
        }
    }

    /// <summary>An ASCII upper-case letter folded to lower case; any other byte as it is.</summary>
    private static byte Fold(byte b) => b is >= (byte)'A' and <= (byte)'Z' ? (byte)(b | 0x20) : b;

    /// <summary>
    /// Replaces every case-insensitive occurrence of the pattern with
    /// underscores of the same length. For UTF-16 (a unit of two) every
    /// second byte becomes a NUL, so the masked text stays valid.
    /// </summary>
    private static void MaskPattern(byte[] data, byte[] pattern, int unit)
    {
        if (pattern.Length == 0)
            return;
        // Only ASCII letters are folded, so any non-ASCII part of a name must match byte for byte.
        var lower = pattern.Select(Fold).ToArray();
        for (int i = 0; i + lower.Length <= data.Length; i++)
        {
            if (Fold(data[i]) != lower[0])
                continue;
            int j = 1;
            while (j < lower.Length && Fold(data[i + j]) == lower[j])
                j++;
            if (j < lower.Length)
                continue;
            for (int k = 0; k < lower.Length; k++)
                data[i + k] = unit == 2 && k % 2 == 1 ? (byte)0x00 : (byte)'_';
            // The scan goes on past the match, so matches never overlap; the loop's own i++
            // supplies the last step.
            i += lower.Length - 1;
        }
    }

    /// <summary>
    /// Each separator run becomes one or two slashes of either kind, so "C:\Users\bob" also matches
    /// "C:/Users/bob" and the escaped "C:\\Users\\bob".
    /// </summary>
    private static string PathPattern(string path) =>
        string.Join(@"[\\/]{1,2}",
                    Regex.Split(path, @"[\\/]+").Select(Regex.Escape));

    /// <summary>
    /// Null, blank, one-character and generic names yield no pattern, and that step of Anonymise is
    /// skipped.
    /// </summary>
    private static Regex? NamePattern(string? name, string before) =>
        string.IsNullOrWhiteSpace(name) || name.Length < 2 || Generic.Contains(name)
            ? null
            : new(before + Regex.Escape(name) + End,
                  RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public string Anonymise(string text)
    {
        // Null and empty text come back unchanged.
        if (string.IsNullOrEmpty(text))
            return text;
        // The whole profile path first, so the user name inside it goes
        // with it to the one placeholder.
        if (home != null)
            text = home.Replace(text, homeText.Replace("$", "$$"));
        // The machine goes before the user, so a server name equal to the user name still reads
        // "<pc>".
        if (machine != null)
            text = machine.Replace(text, "<pc>");
        if (user != null)
            text = user.Replace(text, "<user>");
        return text;
    }

    // Account names too common to identify anybody: masking them would
    // only smear unrelated text.
    private static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase)
    {
        "user", "users", "admin", "administrator", "public", "default",
        "guest", "owner", "windows", "system", "root", "home",
    };

    private static Privacy FromSystem()
    {
        var homes = new List<string>();
        try
        {
            homes.Add(Environment.GetFolderPath
                (Environment.SpecialFolder.UserProfile));
        }
        catch { }
        // A missing variable becomes "", which the constructor drops.
        homes.Add(Environment.GetEnvironmentVariable
            (OperatingSystem.IsWindows() ? "USERPROFILE" : "HOME") ?? "");
        // A profile may also be written in its short (8.3) form; that
        // spelling is masked too.
        foreach (var h in homes.ToList())
        {
            // A long and a short form can both be listed; the constructor drops duplicates.
            var s = ShortPath(h);
            if (s != null)
                homes.Add(s);
        }
        string? user = null, machine = null;
        try { user = Environment.UserName; } catch { }
        try { machine = Environment.MachineName; } catch { }
        return new(homes, user, machine,
                   OperatingSystem.IsWindows() ? "%USERPROFILE%" : "$HOME");
    }

    // Short (8.3) path names exist only on Windows.
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetShortPathNameW
        (string longPath, StringBuilder shortPath, int size);

    public static string? ShortPath(string path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(path))
            return null;
        try
        {
            var buffer = new StringBuilder(1024);
            var n = GetShortPathNameW(path, buffer, buffer.Capacity);
            // GetShortPathNameW returns 0 on failure and the needed size when the buffer is too
            // small; only a length below capacity is a complete result.
            return n > 0 && n < buffer.Capacity ? buffer.ToString() : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
