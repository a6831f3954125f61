// SKELETON: replaced by the [launcher] helper (each member goes to its own partial file).
using System.Text.Json.Nodes;
using Uncharted.Logic;
namespace Uncharted.Launcher;
public sealed partial class Backend
{
    void Play(string? game, bool prepare = false, bool collection = false, bool speedCheck = false,
        StartInto? into = null, bool benchmark = false, Action? aboutToStart = null, Action? aboutToShow = null)
        => throw new NotImplementedException();
    void SetOptionIn(Option opt, object value) => throw new NotImplementedException();
    void SteamCommand(JsonNode m) => throw new NotImplementedException();
    void RepairCommand(JsonNode m) => throw new NotImplementedException();
    void ReportCommand(JsonNode m) => throw new NotImplementedException();
}
