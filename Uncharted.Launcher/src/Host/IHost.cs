namespace Uncharted.Launcher.Host;

/// <summary>
/// The part of the window that differs between CEF and Photino: who owns the
/// chrome, and what origin the page comes from. The message channel is the same
/// shape in both — a JSON envelope over the page's own postMessage.
/// </summary>
public interface IHost
{
	/// <summary>True where the launcher draws its own title bar (CEF's frameless window).</summary>
	bool CustomChrome { get; }

	/// <summary>The serving origin. CEF: the scheme the content cache answers; Photino: its own scheme.</summary>
	string Origin { get; }

	/// <summary>
	/// LinuxHost blocks here until the window closes.
	/// </summary>
	void Run();
	/// <summary>
	/// LinuxHost holds posts until the page reports ready.
	/// </summary>
	void Post(string json);

	event Action<string, string[]>? Message;

	void Minimize();
	void ToggleMaximize();
	void Close();
	void Activate();

	/// <summary>Title + body for the notification the OS shows regardless of focus.</summary>
	void Attention(string title, string text);

	// Native pickers. A filter is a name and a pattern such as "*.exe";
	// null means cancelled.
	string? PickFile(string title, string filterName, string pattern);
	string? PickFolder(string title);

	// Marshal to the host's UI thread.
	void Invoke(Action a);
}
