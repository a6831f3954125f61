namespace Uncharted.Logic;

/// <summary>
/// When defaults to DateTime.MinValue; equality compares Checkpoint by value.
/// </summary>
public sealed record GameSave(int Digit, bool Playing, Checkpoint Checkpoint, string Date, string Picture, bool New = false, DateTime When = default)
{
    // SKELETON: replaced by the [game files] helper.
    public string Number { get; init; } = "";
}

public sealed record Checkpoint(uint Task, bool Known, int Row, int Number, int Chapter, string ChapterTitle, string Name);
