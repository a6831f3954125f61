namespace Uncharted.Logic;

/// What the Controls page shows about the game controller.
public sealed record ControllerInfo(string Name, string Status, bool CanTest, bool Connected);

/// The controller the game would use: the first input device the kernel gives a
/// joystick node.
public static class Controllers
{
    /// The kernel's list of input devices; a test points it at a file of its own.
    public static string DevicesFile = "/proc/bus/input/devices";

    public static ControllerInfo Probe(Paths p, bool test, int strength)
    {
        string text;
        try { text = File.ReadAllText(DevicesFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { text = ""; }
        string? name = null;
        // One block per device, a blank line between: "N: Name=" names it, and "H: Handlers="
        // lists its nodes, where a joystick has a jsN.
        foreach (string block in text.Split("\n\n"))
        {
            string[] lines = block.Split('\n');
            string? handlers = lines.FirstOrDefault(l => l.StartsWith("H: Handlers="));
            if (handlers == null || !handlers[12..].Split(' ').Any(h => h.StartsWith("js"))) continue;
            name = lines.FirstOrDefault(l => l.StartsWith("N: Name="))?[8..].Trim().Trim('"') ?? "A controller";
            break;
        }
        // The vibration test needs Windows, so here a test only says so.
        string note = test ? " The vibration test works only on Windows." : "";
        return name == null
            ? new ControllerInfo("", "No controller connected." + note, false, false)
            : new ControllerInfo(name, name + " is connected." + note, false, true);
    }
}
