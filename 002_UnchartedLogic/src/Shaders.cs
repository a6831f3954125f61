// SKELETON: replaced by the [game files] helper.
using System.Text.Json.Nodes;
namespace Uncharted.Logic;
public static class Shaders
{
    public static (string Ship, string Keys)? List(Paths p, string key) => throw new NotImplementedException();
    public static bool? Prepared(Paths p, JsonObject s, string key) => throw new NotImplementedException();
    public static void ForgetPreparation(Paths p, JsonObject s, string key) => throw new NotImplementedException();
    public static void ClearCache(Paths p) => throw new NotImplementedException();
    public static void DeleteClearedCaches(Paths p) => throw new NotImplementedException();
}
