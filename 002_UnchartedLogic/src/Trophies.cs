namespace Uncharted.Logic;

#nullable enable

/// <summary>One trophy definition from a title's trophy catalogue.</summary>
public sealed record Trophy(int Id, string Grade, bool Hidden, string Name, string Detail)
{
}

/// <summary>A title's trophy catalogue.</summary>
public sealed record TrophySet(string NpCommId, string Title, string Detail, List<Trophy> Trophies, string Folder);
