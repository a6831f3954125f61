namespace Uncharted.Logic;

/// <summary>A settings file that is there but could not be read.</summary>
public sealed class StoreUnreadableException : IOException
{
    /// <summary>
    /// Only the file name goes into the message; the cause stays as InnerException.
    /// </summary>
    public StoreUnreadableException(string path, Exception cause)
        : base(Path.GetFileName(path) + " could not be read (" + cause.Message + ")", cause)
    {
    }
}
