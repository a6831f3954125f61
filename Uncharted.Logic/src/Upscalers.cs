using System.Diagnostics;

namespace Uncharted.Logic;

/// The upscalers the game can use on this PC, and the FSR 4 files the port does not ship.
public static class Upscalers
{
    /// The upscaler option's values, in the table's order, less the ones whose files are missing.
    public static List<string> AvailableModes(Paths p) =>
        Store.ByKey["upscaler"].Values.Select(v => v.Value).Where(v => v switch
        {
            "fsr4" => Fsr4Ready(p),
            "dlss" => File.Exists(Path.Combine(p.PortDir, "bin", "nvngx_dlss.dll")),
            _ => true,
        }).ToList();

    /// A failed download leaves no folder behind, so any file in it is a finished one.
    static bool Fsr4Ready(Paths p) =>
        Directory.Exists(p.Fsr4Dir) && Directory.EnumerateFiles(p.Fsr4Dir, "*", SearchOption.AllDirectories).Any();

    public static string Fsr4Status(Paths p) => Fsr4Ready(p)
        ? "The FSR 4 files are downloaded."
        : "The FSR 4 files are not downloaded.";

    /// Downloads the FSR 4 zip into Fsr4Dir and builds the port's own passes from it with
    /// scripts/fsr4_passes.py when the port ships that. Null when it all went well, else
    /// the error, and then the folder is gone again.
    public static string? Fsr4Download(Paths p, Action<string> progress)
    {
        string zip = Path.Combine(Path.GetTempPath(), "uncharted-fsr4.zip");
        try
        {
            using (var http = new HttpClient())
            using (var resp = http.GetAsync((string)Tables.Launcher["fsr4_zip"]!, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
            {
                resp.EnsureSuccessStatusCode();
                long total = resp.Content.Headers.ContentLength ?? 0, done = 0;
                using var input = resp.Content.ReadAsStream();
                using var output = File.Create(zip);
                var buf = new byte[1 << 16];
                int n, shown = -1;
                while ((n = input.Read(buf)) > 0)
                {
                    output.Write(buf, 0, n);
                    done += n;
                    int pct = total > 0 ? (int)(done * 100 / total) : 0;
                    if (pct != shown) { shown = pct; progress($"Downloading… {pct} %"); }
                }
            }
            progress("Unpacking…");
            Versions.RemoveTree(p.Fsr4Dir, true);
            Versions.Extract(zip, p.Fsr4Dir);
            string script = Path.Combine(p.PortDir, "scripts", "fsr4_passes.py");
            if (!File.Exists(script)) return null;
            progress("Building the faster passes…");
            // The interpreter GameRun uses: the frozen launcher, else UNCHARTED_PYTHON, else python.
            var start = p.Frozen ? new ProcessStartInfo(p.FrozenLauncher, ["--script", script, p.Fsr4Dir])
                : new ProcessStartInfo(p.GetEnv("UNCHARTED_PYTHON") is { Length: > 0 } py ? py : "python", [script, p.Fsr4Dir]);
            start.WorkingDirectory = p.PortDir;
            start.RedirectStandardOutput = start.RedirectStandardError = true;
            using var proc = Process.Start(start)!;
            var errors = proc.StandardError.ReadToEndAsync();
            string said = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            if (proc.ExitCode == 0) return null;
            Versions.RemoveTree(p.Fsr4Dir, true);
            return $"fsr4_passes.py ended with code {proc.ExitCode}: {(errors.Result + said).Trim()}";
        }
        catch (Exception e)
        {
            Versions.RemoveTree(p.Fsr4Dir, true);
            return e.Message;
        }
        finally { File.Delete(zip); }
    }
}
