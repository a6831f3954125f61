// SKELETON: replaced by the [system] helper.
using System.Text.Json.Nodes;
namespace Uncharted.Logic;
public static class Controls
{
    public static Dictionary<string, string> KeyBindings(JsonObject s) => throw new NotImplementedException();
    public static string WriteInputIni(Paths p, JsonObject s) => throw new NotImplementedException();
    public static List<string> ImportGameControls(Paths p, JsonObject s) => throw new NotImplementedException();
    public static int VibrationStrength(JsonObject s) => throw new NotImplementedException();
}
