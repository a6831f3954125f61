namespace Uncharted.Logic;

/// <summary>The diagnosis log rotates when it grows past a megabyte (Python <c>_rotate_log_if_large</c>).</summary>
public static class LogFile
{
    public const long MaxBytes = 1_048_576;

    /// <summary>Moves the log aside once it outgrew the limit; a missing or smaller file is left as it is.</summary>
    public static void Rotate(string path, long maxBytes = MaxBytes)
    {
        try
        {
            var file = new FileInfo(path);
            // A file of exactly maxBytes stays; only a larger one moves.
            if (!file.Exists || file.Length <= maxBytes) return;
            // "diag.log" becomes "diag.1.log"; overwrite keeps a single backup, dropping the older
            // one.
            var backup = Path.ChangeExtension(path, null) + ".1" + Path.GetExtension(path);
            File.Move(path, backup, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // the log is a nicety, do not break the launcher
    }
}
