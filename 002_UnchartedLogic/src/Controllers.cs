// SKELETON: replaced by the [launcher] helper.
namespace Uncharted.Logic;
public sealed record ControllerInfo(string Name, string Status, bool CanTest, bool Connected);
public static class Controllers
{
    public static ControllerInfo Probe(Paths p, bool test, int strength) => throw new NotImplementedException();
}
