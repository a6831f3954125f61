using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.Threading;

namespace Uncharted.Logic;

/// One running copy per prepared game folder and kind; a named, per-user (Local\) mutex instead
/// of a lock file, so it is released when the process dies, however it dies. The name carries a
/// hash of the folder's physical path, so two copies of one install in different places coexist.
public static class Instances {
    /// "Local\Uncharted-" + kind + "-" + hash, the hash being SHA-256 over the lowercased,
    /// backslash-normalised, trailing-separator-free physical folder, first 16 hex characters.
    public static string Name(string role, string portDir) {
        // Case, slash style and a trailing separator are normalised, so one folder written in
        // different ways maps to one name.
        string key = Path.GetFullPath(portDir).TrimEnd('\\', '/').Replace('/', '\\').ToLowerInvariant();
        // 16 hex characters are the first 64 bits of the hash.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 16).ToLowerInvariant();
        return "Local\\Uncharted-" + role + "-" + hash;
    }

    /// Claim the kind's mutex: null when another copy already holds it or it may not be opened.
    /// Other failures never block (the lease is then inert).
    public static Lease Claim(string role, string portDir) {
        Mutex mutex;
        try {
            // Nobody takes ownership. The claim is having created the name; it stays held while
            // any handle to it is open.
            mutex = new Mutex(initiallyOwned: false, Name(role, portDir), out bool created);
            if (!created) {
                mutex.Dispose();
                return null;
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException or WaitHandleCannotBeOpenedException) {
            // Access denied means the object exists beyond this process's rights, so it counts as
            // held.
            if (ex is UnauthorizedAccessException) {
                return null;
            }

            // Any other failure gives an inert lease, and the launch goes on.
            return new Lease(null);
        }

        return new Lease(mutex);
    }

    /// Join the kind's mutex without claiming it: the handle stays open until the lease is
    /// closed; with nothing to join the lease is inert.
    public static Lease Join(string role, string portDir) {
        try {
            // Opens the existing mutex or creates it. Either way the open handle keeps the name
            // held for Held callers.
            return new Lease(new Mutex(initiallyOwned: false, Name(role, portDir)));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException or WaitHandleCannotBeOpenedException) {
            return new Lease(null);
        }
    }

    /// Is another copy holding it? One it may not open counts as held.
    public static bool Held(string role, string portDir) {
        try {
            if (!Mutex.TryOpenExisting(Name(role, portDir), out Mutex mutex)) {
                return false;
            }

            mutex.Dispose();
            return true;
        } catch (UnauthorizedAccessException) {
            return true;
        } catch (Exception ex) when (ex is IOException or PlatformNotSupportedException) {
            return false;
        }
    }

    /// Wait until it is free; false on timeout.
    public static bool WaitFree(string role, string portDir, TimeSpan timeout) {
        DateTime until = DateTime.UtcNow + timeout;
        while (Held(role, portDir)) {
            if (DateTime.UtcNow >= until) {
                return false;
            }

            // Polled every 250 ms. The timeout is only checked while held, so a free mutex returns
            // true even with a zero timeout.
            Thread.Sleep(250);
        }

        return true;
    }

    /// The game's readiness back to a launcher that asked for it: a kernel event named for the
    /// launcher's pid, signalled by the game once its window shows.
    private static string ReadyName(string role, string portDir, int parentPid) {
        // The pid in the name gives each launcher its own event.
        return Name(role, portDir) + "-ready-" + parentPid;
    }

    /// The event the launcher creates for its background launches (null off Windows or when it
    /// cannot be created).
    public static EventWaitHandle ReadySignal(string role, string portDir) {
        if (!OperatingSystem.IsWindows()) {
            return null;
        }

        try {
            // Manual reset keeps the event signalled, so a wait that starts after Set still
            // returns at once.
            return new EventWaitHandle(initialState: false, EventResetMode.ManualReset, ReadyName(role, portDir, Environment.ProcessId));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException or WaitHandleCannotBeOpenedException) {
            return null;
        }
    }

    /// Signal it once the window is up (when no launcher waits, nothing opens).
    public static void SignalReady(string role, string portDir, int parentPid) {
        if (!OperatingSystem.IsWindows()) {
            return;
        }

        try {
            if (EventWaitHandle.TryOpenExisting(ReadyName(role, portDir, parentPid), out EventWaitHandle signal)) {
                signal.Set();
                // The event lives on through the launcher's own handle.
                signal.Dispose();
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException) {
        }
    }

    /// The installation folder the given prepared-game folder belongs to: the parent of its
    /// versions folder, or the folder itself when it lies under none.
    public static string Installation(string portDir) {
        DirectoryInfo versions = Directory.GetParent(Path.GetFullPath(portDir).TrimEnd('\\', '/'));
        // "X\versions\a" gives "X". Otherwise portDir comes back exactly as passed.
        return versions is not null && versions.Name.Equals("versions", StringComparison.OrdinalIgnoreCase) && versions.Parent is not null ? versions.Parent.FullName : portDir;
    }

    /// A claimed or joined mutex: disposing it closes the handle. The mutex dies with the
    /// process holding it, whatever the way.
    public sealed class Lease : IDisposable {
        private Mutex m;

        internal Lease(Mutex m) {
            this.m = m;
        }

        public void Dispose() {
            // The exchange makes a second or concurrent Dispose find null and do nothing.
            Mutex mutex = Interlocked.Exchange(ref m, null);
            try {
                mutex?.Dispose();
            } catch {
            }
        }

        /// Let a child launched after this point inherit the handle, or not.
        public void Inheritable(bool on) {
            if (m is null || !OperatingSystem.IsWindows()) {
                return;
            }

            try {
                [DllImport("kernel32", SetLastError = true)]
                static extern bool SetHandleInformation(nint h, uint mask, uint flags);
                // 0x1 is HANDLE_FLAG_INHERIT. A child that inherits the handle keeps the mutex
                // held after this process ends.
                SetHandleInformation(m.SafeWaitHandle.DangerousGetHandle(), 0x1, on ? 1u : 0);
            } catch {
            }
        }
    }
}
