// SKELETON: replaced by the [system] helper.
namespace Uncharted.Logic;
public static class SystemInfo
{
    public static (int, int, int)? DisplayMode() => throw new NotImplementedException();
    public static List<(int Width, int Height)> DisplayModes() => throw new NotImplementedException();
    public static int DetectVram(Paths p) => throw new NotImplementedException();
}
