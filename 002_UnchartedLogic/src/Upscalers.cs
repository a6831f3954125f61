// SKELETON: replaced by the [launcher] helper.
namespace Uncharted.Logic;
public static class Upscalers
{
    public static List<string> AvailableModes(Paths p) => throw new NotImplementedException();
    public static string Fsr4Status(Paths p) => throw new NotImplementedException();
    public static string? Fsr4Download(Paths p, Action<string> progress) => throw new NotImplementedException();
}
