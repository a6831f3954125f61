using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Uncharted.Logic;

public static partial class Versions
{
    /// The address the port's release downloads on GitHub start with, made from the
    /// releases page in launcher_tables.json: a download link is only followed when it
    /// starts with it.
    public static string ReleaseDownloads
    {
        get
        {
            var page = (string)Tables.Launcher["releases_page"]!;
            // A page ending in ".../releases/latest" gives ".../releases/download/", cut at the
            // last "/releases/" in the page.
            return page[..page.LastIndexOf("/releases/", StringComparison.Ordinal)] + "/releases/download/";
        }
    }

    /// Downloads a release's zip from url into <paramref name="updateDir"/>, unpacks it
    /// into its "new" folder and returns the folder that holds Uncharted.exe - the top
    /// folder, or one below it when the zip keeps its files in a folder of its own.
    /// progress() is called with a whole percentage as the file arrives; source /
    /// length stand in for the network in tests.
    public static async Task<string> DownloadRelease(string url, string updateDir,
        Action<int> progress, Func<Stream>? source = null, long? length = null)
    {
        // Checked before anything is removed, so a refused link leaves an earlier download where
        // it was.
        if (!url.StartsWith(ReleaseDownloads, StringComparison.Ordinal))
            throw new IOException(url + " is not a file of the port's releases");
        // Every call starts from an empty folder, so parts of a different release cannot mix into
        // this one.
        RemoveTree(updateDir, ignoreErrors: true); // a leftover download is not this one's beginning
        try
        {
            Directory.CreateDirectory(updateDir);
            var archive = Path.Combine(updateDir, "update.zip");
            long total = 0, done = 0;
            int shown = -1;
            HttpResponseMessage? resp = null;
            Stream input;
            // Without a length, total stays 0: no percentages beyond 0 and no check of the final
            // size.
            if (source != null) { input = source(); total = length ?? 0; }
            else
            {
                // Headers only, so the body streams to disk instead of being buffered in memory
                // whole.
                resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                total = resp.Content.Headers.ContentLength ?? 0;
                input = await resp.Content.ReadAsStreamAsync();
            }
            using (resp)
            using (input)
            using (var output = File.Create(archive))
            {
                var buf = new byte[1 << 20];
                // One source serves all reads, and CancelAfter sets its timer afresh each time.
                // The wait is measured per read, not for the whole download.
                using var idle = new CancellationTokenSource();
                while (true)
                {
                    // A server that stops sending does not break the connection; this
                    // timer, started again before each read, gives such a download up.
                    idle.CancelAfter(DownloadIdle);
                    int n;
                    try { n = await input.ReadAsync(buf.AsMemory(0, buf.Length), idle.Token); }
                    catch (OperationCanceledException) { throw new IOException($"the download stalled (nothing for {DownloadIdle.TotalSeconds:0} s)"); }
                    if (n <= 0) break;
                    output.Write(buf, 0, n);
                    done += n;
                    // This gate reads against the bytes and not against what the header claims.
                    if (done > MaxDownload)
                        throw new IOException($"the download is larger than {MaxDownload >> 30} GB: no release is");
                    // For example, 512 MB of 2048 MB gives 25. progress runs only when the whole
                    // percentage changes, so at most 101 times.
                    var pct = total > 0 ? (int)(done * 100 / total) : 0;
                    if (pct != shown) { shown = pct; progress(pct); }
                }
            }
            // Without a declared length, a connection that stopped early arrives as an
            // archive that does not open, which the try below reports
            if (total > 0 && done != total)
                throw new IOException($"the download stopped after {done >> 20} of {total >> 20} MB");
            try { Extract(archive, Path.Combine(updateDir, "new")); }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or EndOfStreamException)
            {
                throw new IOException("the download is damaged (" + ex.Message + ")", ex);
            }
            // The archive is deleted only after a good extraction. On any failure the catches
            // below clear the whole folder.
            File.Delete(archive);
            // The first Uncharted.exe found at any depth decides which folder is returned.
            var exe = Directory.EnumerateFiles(Path.Combine(updateDir, "new"), "Uncharted.exe", SearchOption.AllDirectories).FirstOrDefault();
            if (exe == null) throw new IOException("Uncharted.exe is missing from the download");
            return Path.GetDirectoryName(exe)!;
        }
        catch (HttpRequestException ex)
        {
            RemoveTree(updateDir, ignoreErrors: true);
            throw new IOException("the download stopped (" + ex.Message + ")", ex);
        }
        catch
        {
            RemoveTree(updateDir, ignoreErrors: true);
            throw;
        }
    }

    /// Unpacks a downloaded zip into place, on the limits a release may have: nothing
    /// is kept that points outside the folder, the files together are no bigger than
    /// MaxUnpacked, and every file's recorded checksum is rechecked as it is read - a
    /// damaged download stops here instead of becoming an installation. Whatever goes
    /// wrong the caller clears the folder.
    internal static void Extract(string archive, string to)
    {
        // The prefix with its own separator: a sibling folder that merely starts with
        // the same letters is not inside.
        var root = Path.GetFullPath(to) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(archive);
        // The declared sizes are checked before anything is written. The loop below checks again
        // on the real bytes in case the declarations are false.
        if (zip.Entries.Sum(e => e.Length) > MaxUnpacked)
            throw new InvalidDataException($"its files come to more than {MaxUnpacked >> 30} GB");
        long written = 0;
        foreach (var entry in zip.Entries)
        {
            // A name like "../things" must not leave the folder: such entries are refused.
            var path = Path.GetFullPath(Path.Combine(to, entry.FullName));
            // The comparison ignores case because Windows paths do.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(entry.FullName + " points outside the folder");
            // Entries ending in either separator are folders and only create the folder.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(path);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            uint crc = 0xFFFFFFFF;
            // Both streams are disposed at the end of each entry.
            using var input = entry.Open();
            using var output = File.Create(path);
            var buf = new byte[64 << 10];
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                // Measured as it is read, on the bytes rather than on the declared sizes
                if ((written += n) > MaxUnpacked)
                    throw new InvalidDataException($"its files come to more than {MaxUnpacked >> 30} GB");
                output.Write(buf, 0, n);
                for (var i = 0; i < n; i++) crc = CrcTable[(int)(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
            }
            // Closed before the check so the file is complete on disk. A mismatch leaves it there
            // for the caller's cleanup.
            output.Close();
            if ((crc ^ 0xFFFFFFFF) != entry.Crc32)
                throw new InvalidDataException(entry.FullName + ": bad CRC-32");
            // Off Windows the release's programs need their run bit, which the zip keeps in the
            // high half of the external attributes.
            if (!OperatingSystem.IsWindows() && (entry.ExternalAttributes >> 16 & 0x1FF) is int mode and not 0)
                File.SetUnixFileMode(path, (UnixFileMode)mode);
        }
    }
}
