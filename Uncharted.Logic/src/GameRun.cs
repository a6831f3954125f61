using System;
using System.IO;
using System.Collections.Generic;

namespace Uncharted.Logic;

/// One run of run.py with its output taken line by line, and its exit code reported at the end.
public sealed class GameRun : IDisposable {
    private readonly WinProcess proc;

    public event Action<string>? OnLine;
    public event Action<int>? OnExit;

    public bool Stopping { get; private set; }

    public int Pid => proc.Pid;

    private GameRun(WinProcess proc) {
        this.proc = proc;
    }

    /// The command line: the frozen launcher itself with --run, or else an interpreter
    /// (UNCHARTED_PYTHON, python otherwise) with the quoted path of the prepared folder's run.py.
    public static (string exe, string args) Command(Paths p) {
        if (p.Frozen) {
            return (p.FrozenLauncher, "--run");
        }

        string interp = p.GetEnv("UNCHARTED_PYTHON");
        // An empty UNCHARTED_PYTHON counts as unset.
        return (interp is not null && interp.Length > 0 ? interp : "python", WinProcess.Quote(Path.Combine(p.PortDir, "run.py")));
    }

    public static GameRun Start(Paths p, IDictionary<string, string> env, string logFile = null) {
        (string exe, string args) = Command(p);
        return new(WinProcess.Start(exe, args, p.PortDir, env, logFile));
    }

    /// A separate thread reads the output and reports lines as they arrive (no newline at the end
    /// -- a prompt -- flushes at EOF); exit goes to OnExit once every line has been reported.
    public void Begin() {
        new System.Threading.Thread(() => {
            if (proc.Output is not null) {
                try {
                    using MemoryStream line = new();
                    byte[] buf = new byte[4096];
                    int n;
                    // Bytes are split on 0x0A before UTF-8 decoding, so a character split across
                    // two reads stays whole. Each line keeps its own ending, \r included.
                    while ((n = proc.Output.Read(buf, 0, buf.Length)) > 0) {
                        int start = 0;
                        for (int i = 0; i < n; i++) {
                            if (buf[i] == 0x0A) {
                                line.Write(buf, start, i + 1 - start);
                                start = i + 1;
                                OnLine?.Invoke(System.Text.Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length));
                                line.SetLength(0);
                            }
                        }

                        line.Write(buf, start, n - start);
                    }

                    if (line.Length > 0) {
                        OnLine?.Invoke(System.Text.Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length));
                    }
                } catch (IOException) {
                }
            }

            // The wait comes after the output is drained, so OnExit always follows the last
            // OnLine.
            int code = proc.WaitForExit();
            OnExit?.Invoke(code);
        }) {
            // A foreground thread keeps the process alive until the exit has been reported.
            IsBackground = false,
            Name = "game output"
        }.Start();
    }

    public void Stop() {
        // Set before Terminate, so the exit that follows reads as a requested stop.
        Stopping = true;
        proc.Terminate();
    }

    public void Dispose() {
        proc.Dispose();
    }
}
