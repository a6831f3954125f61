/*
 * Runs an external program with a caller-given environment and working directory, sends its stdout
 * and stderr together to one target, and lets the caller wait for the exit code or end the
 * program. On Windows, Start builds the inheritable handles, the environment block and the command
 * line for CreateProcessW, then puts the new process in a job before resuming its thread. Off
 * Windows, StartUnix keeps a Process instead. WaitForExit, Terminate and Dispose check whether
 * that Process is set to choose a path. Output is the readable end of the merged pipe, and it is
 * null when an output file is given.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Uncharted.Logic;

/// <summary>
/// A child process with a merged stdout/stderr pipe (or an appended output file), explicit environment,
/// and a job object so the whole process tree can be terminated. Off Windows the same is done through
/// System.Diagnostics.Process and the shell.
/// </summary>
public sealed class WinProcess : IDisposable
{
    /// <summary>
    /// Set on both paths. Off Windows it is the shell's pid, which exec hands on to the program.
    /// </summary>
    public int Pid { get; private set; }
    public SafeWaitHandle? ProcessHandle { get; private set; }
    /// <summary>
    /// Nonzero only while a job exists that holds the process; Terminate falls back to
    /// TerminateProcess when it is 0.
    /// </summary>
    public nint Job { get; private set; }
    public Stream? Output { get; private set; }
    // The child off Windows, where there are no handles or job.
    Process? child;

    public static WinProcess Start(
        string file,
        string args,
        string cwd,
        IDictionary<string, string> env,
        string? outputFile = null)
    {
        if (!OperatingSystem.IsWindows())
            return StartUnix(file, args, cwd, env, outputFile);

        // The handles are made inheritable so the child can use the pipe or file and NUL as its
        // standard handles, since CreateProcessW is called with inheritance on.
        var sa = new SECURITY_ATTRIBUTES
        {
            nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(),
            bInheritHandle = true,
        };

        // pipeRead stays 0 in file mode, and the later cleanup and the Output setup test for that.
        nint pipeRead = 0, outWrite;
        if (outputFile == null)
        {
            if (!CreatePipe(out pipeRead, out outWrite, ref sa, 0))
                throw new Win32Exception();
            // Only the read end is kept from the child. The child gets the write end alone.
            SetHandleInformation(pipeRead, 1, 0);
        }
        else
        {
            // The returned handle is compared with -1 because that is the failure value here, not
            // 0.
            outWrite = CreateFileW(outputFile, 0x40000000 | 0x4, 7, ref sa, 4, 128, 0);
            if (outWrite == new nint(-1))
                throw new Win32Exception();
            // Moves the position to the end so new output goes after what the file already holds.
            SetFilePointerEx(outWrite, 0, 0, 2);
        }

        // Standard input comes from NUL, so the child reads end of input at once, like the closed
        // stdin on the other path.
        var nul = CreateFileW("NUL", 0x80000000, 3, ref sa, 3, 0, 0);
        // The flag makes the child take the three handles set here instead of the parent's.
        var si = new STARTUPINFO
        {
            cb = Marshal.SizeOf<STARTUPINFO>(),
            dwFlags = 0x100,
            hStdInput = nul,
            hStdOutput = outWrite,
            hStdError = outWrite,
        };

        var block = new StringBuilder();
        // Entries are sorted by name, ignoring case. Each ends in a null character, and one more
        // null closes the block, so an empty map gives a block of just that null.
        foreach (var (k, v) in env.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            block.Append(k).Append('=').Append(v).Append('\0');
        block.Append('\0');

        // Only the program path is quoted. args goes in unchanged, so the caller must already have
        // quoted it.
        var cmd = new StringBuilder($"{Quote(file)}{(args.Length > 0 ? " " + args : "")}");
        var ok = CreateProcessW(null, cmd, 0, 0, true, 0x08000000 | 0x00000400 | 0x00000004, block.ToString(), cwd, ref si,
            out var pi);
        // Read before the CloseHandle calls, which could overwrite the last error.
        var err = Marshal.GetLastWin32Error();
        // The parent's copy of the write end is closed so that reading Output reaches end of
        // stream once every holder of the write end has exited.
        CloseHandle(outWrite);
        CloseHandle(nul);

        if (!ok)
        {
            if (pipeRead != 0)
                CloseHandle(pipeRead);
            throw new Win32Exception(err);
        }

        var p = new WinProcess { Pid = pi.dwProcessId, ProcessHandle = new SafeWaitHandle(pi.hProcess, true) };
        p.Job = CreateJobObjectW(0, null);
        // If the job cannot be made or assigned, the process still runs, but Terminate reaches
        // only that one process.
        if (p.Job != 0 && !AssignProcessToJobObject(p.Job, pi.hProcess))
        {
            CloseHandle(p.Job);
            p.Job = 0;
        }

        // The thread is resumed only after the job assignment, so processes the child starts are
        // also in the job.
        ResumeThread(pi.hThread);
        CloseHandle(pi.hThread);

        if (pipeRead != 0)
            p.Output = new FileStream(new SafeFileHandle(pipeRead, true), FileAccess.Read, 1);
        return p;
    }

    static WinProcess StartUnix(string file, string args, string cwd, IDictionary<string, string> env, string? outputFile)
    {
        // The shell splits the command line, joins stderr to stdout (or appends both to the file)
        // so the lines keep their order, and exec leaves the child the shell's pid.
        var psi = new ProcessStartInfo("/bin/sh")
        {
            WorkingDirectory = cwd,
            RedirectStandardInput = true,
            RedirectStandardOutput = outputFile == null,
        };
        psi.ArgumentList.Add("-c");
        // The shell joins the program and args into one command, so args are split by shell rules.
        psi.ArgumentList.Add($"exec {Quote(file)}{(args.Length > 0 ? " " + args : "")}"
            + (outputFile == null ? "" : " >>" + Quote(outputFile)) + " 2>&1");
        // Cleared first, so the child sees only the variables in env.
        psi.Environment.Clear();
        foreach (var (k, v) in env)
            psi.Environment[k] = v;
        var child = Process.Start(psi)!;
        // Closed at once, so the child sees end of input.
        child.StandardInput.Close();
        return new WinProcess { child = child, Pid = child.Id, Output = outputFile == null ? child.StandardOutput.BaseStream : null };
    }

    /// <summary>
    /// A value with no space, tab or quote passes unchanged. Otherwise it is wrapped in quotes with
    /// inner quotes escaped, e.g. a b becomes "a b", and an empty string becomes "".
    /// </summary>
    public static string Quote(string a) =>
        a.Length > 0
        && !a.Any(c => c is ' ' or '\t' || c == '"')
            ? a
            : "\"" + a.Replace("\"", "\\\"") + "\"";

    /// <summary>Wait without a timeout.</summary>
    public int WaitForExit()
    {
        if (child != null)
        {
            child.WaitForExit();
            return child.ExitCode;
        }
        WaitForSingleObject(ProcessHandle!.DangerousGetHandle(), 0xFFFFFFFF);
        GetExitCodeProcess(ProcessHandle.DangerousGetHandle(), out var code);
        // The unsigned code is cast, so 0xFFFFFFFF comes back as -1.
        return (int)code;
    }

    /// <summary>Kill the whole tree (the job assignment makes this cover descendants).</summary>
    public void Terminate()
    {
        // Exit code 1 is used on the Windows paths.
        if (child != null)
            child.Kill(entireProcessTree: true);
        else if (Job != 0)
            TerminateJobObject(Job, 1);
        else if (ProcessHandle != null)
            TerminateProcess(ProcessHandle.DangerousGetHandle(), 1);
    }

    public void Dispose()
    {
        // Job is zeroed so a second Dispose does not close the handle again.
        if (Job != 0)
        {
            CloseHandle(Job);
            Job = 0;
        }

        ProcessHandle?.Dispose();
        child?.Dispose();
        Output?.Dispose();
    }

    [DllImport("kernel32", SetLastError = true)]
    static extern bool CreatePipe(out nint r, out nint w, ref SECURITY_ATTRIBUTES sa, int size);
    [DllImport("kernel32", SetLastError = true)]
    static extern bool SetHandleInformation(nint h, int mask, int flags);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint CreateFileW(string name, uint access, uint share, ref SECURITY_ATTRIBUTES sa, uint disp, uint flags, nint template);
    [DllImport("kernel32")]
    static extern bool SetFilePointerEx(nint h, long dist, nint newPos, uint method);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessW(string? app, StringBuilder cmd, nint pa, nint ta, bool inherit, uint flags,
        string env, string cwd, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32")]
    static extern uint ResumeThread(nint t);
    [DllImport("kernel32")]
    static extern bool CloseHandle(nint h);
    [DllImport("kernel32")]
    static extern uint WaitForSingleObject(nint h, uint ms);
    [DllImport("kernel32")]
    static extern bool GetExitCodeProcess(nint h, out uint code);
    [DllImport("kernel32")]
    static extern bool TerminateProcess(nint h, uint code);
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    static extern nint CreateJobObjectW(nint a, string? name);
    [DllImport("kernel32")]
    static extern bool AssignProcessToJobObject(nint job, nint proc);
    [DllImport("kernel32")]
    static extern bool TerminateJobObject(nint job, uint code);

    struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public nint lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    /// <summary>
    /// The field order must match the native layout, since cb tells CreateProcessW the structure's
    /// size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }
}
