using System.IO.Compression;
using System.Text.Json.Nodes;

namespace Uncharted.Logic;

/// Fetching and installing a PC-port version, kept apart from the window. It confirms
/// nothing and shows nothing: it answers "what is there?" and "download it" as data
/// and with exceptions.
public static partial class Versions
{
    /// Where a release from another drive is staged, inside the versions folder.
    public const string IncomingDir = ".incoming";

    /// Test hook: take the copy path even when source and versions/ are the same drive.
    public static bool ForceStageCopy;
    /// <summary>
    /// One client serves every request. Its 60-second timeout stops counting once the response
    /// headers are in when a download asks only for headers, so a download's body is watched by
    /// DownloadIdle instead.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// How long a download may sit without a byte before it is given up as stuck.
    public static TimeSpan DownloadIdle = TimeSpan.FromSeconds(60);

    /// A port release; the zip will not be this large
    public const long MaxDownload = 2L << 30;
    /// The same gate measured on extraction, not the declared size
    public const long MaxUnpacked = 4L << 30;
    /// <summary>
    /// Lookup table for the standard CRC-32 (reflected polynomial 0xEDB88320) that zip entries
    /// record, with one entry per byte value. Extract checks each unpacked file against it.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i =>
    {
        var c = (uint)i;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? (0xEDB88320u ^ (c >> 1)) : c >> 1;
        return c;
    }).ToArray();

    /// What a switch refuses with while the record of a stopped one is on disk.
    public const string StuckText = "A version change that stopped halfway has not been undone yet: the versions folder holds files of the version you had. Close what may hold them and try the undo again.";

    static Versions()
    {
        // The GitHub API refuses requests that carry no User-Agent, and this header goes with
        // every request of the client.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("uncharted-launcher");
    }

    // The lists live in launcher_tables.json.
    /// The files a version can bring to one installation.
    public static List<string> ProgramFiles => Tables.Strings("program_files");
    /// A release's top-level names that are the installation's, not its program: what
    /// never leaves, what is never taken from a copy, what the replacement keeps and
    /// never deletes.
    public static HashSet<string> SwitchKeep => Tables.Strings("switch_keep").ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// An unpacked release must hold every one of these, or the download is refused
    /// before the installation is touched.
    public static List<string> WholeRelease => Tables.Strings("whole_release");

    /// The file in a port that names its release (launcher_tables.json "release_file").
    public static string ReleaseFile => (string)Tables.Launcher["release_file"]!;
    /// The lowest release the switcher can install by file replacement
    /// (launcher_tables.json "oldest_switch_version").
    public static List<long> OldestSwitch => Tables.Launcher["oldest_switch_version"]!.AsArray()
        .Select(n => (long)n!).ToList();
    /// The lowest release the switcher can install at all (launcher_tables.json "first_switch_version").
    public static List<long> FirstSwitch => Tables.Launcher["first_switch_version"]!.AsArray()
        .Select(n => (long)n!).ToList();
    /// Older version folders a switch keeps beside the new one (launcher_tables.json "keep_backups").
    public static int KeepBackups => (int)Tables.Launcher["keep_backups"]!;
}
