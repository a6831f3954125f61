/*
 * Writes the process's log lines, each stamped with the local time. Write appends to FilePath
 * under one lock, or to stderr while no path is set. Setting a path rotates that file first, and
 * any write error is ignored.
 */
using Uncharted.Logic;

namespace Uncharted.Launcher;

public static class Log
{
    private static readonly object gate = new();
    public static string? FilePath
    {
        get => filePath;
        set
        {
            if (value is not null) LogFile.Rotate(value);   // keeps the file from growing without end
            filePath = value;
        }
    }
    private static string? filePath;

    public static void Write(string line)
    {
        try
        {
            lock (gate)
            {
                var text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine;
                if (FilePath is not null) File.AppendAllText(FilePath, text);
                else Console.Error.Write(text);
            }
        }
        catch { }
    }
}
