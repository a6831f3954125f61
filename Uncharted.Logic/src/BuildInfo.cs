namespace Uncharted.Logic;

/// <summary>
/// The version string of this build.
/// </summary>
public static class BuildInfo
{
    /// <summary>
    /// As a const, this value is compiled into every assembly that references it.
    /// </summary>
    public const string Version = "v0.3.6.70.1";
}
