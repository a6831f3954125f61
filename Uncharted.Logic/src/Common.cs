/*
 * Defines a record for one release option, and an IOException for when files could not all be
 * moved back, carrying the underlying error and two string-keyed list maps.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.Frozen;

namespace Uncharted.Logic;

public sealed record ReleaseChoice(
	string Name,
	string Url,
	string? Page,
	bool Test
);

/// <summary>
/// The message appends a suffix to the cause's message, and the cause also becomes the inner
/// exception.
/// </summary>
public sealed class SwitchIncompleteException(
	Exception cause,
	Dictionary<string, List<string>> old,
	Dictionary<string, List<string>> @new
) : IOException(
	cause.Message + "; not every file could be moved back",
	cause
)
{
	public Exception Cause { get; } = cause;
	public Dictionary<string, List<string>> Old { get; } = old;
	public Dictionary<string, List<string>> New { get; } = @new;
}
