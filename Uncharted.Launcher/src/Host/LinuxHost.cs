using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Photino.NET;
using FileIO = System.IO.File;

namespace Uncharted.Launcher.Host;

/// <summary>
/// A Photino window when the OS owns the chrome (Linux). The CEF window brings
/// its own title bar; here GTK does, so the page simply doesn't.
/// </summary>
public sealed class LinuxHost : IHost
{
	readonly Content content;
	readonly PhotinoWindow win;
	readonly List<string> early = new();
	bool pageReady;
	public string Origin => "app://localhost/";

	public bool CustomChrome => false;
	public event Action<string, string[]>? Message;

	public LinuxHost(Content content, string dataDir, bool devTools)
	{
		this.content = content;
		// .NET's SIGCHLD action is kept before the window, as WebKit's processes put GLib's over it.
		// .NET sets it with its first child process; the registration sets it now.
		childWatch = PosixSignalRegistration.Create(PosixSignal.SIGCHLD, _ => { });
		sigaction(SIGCHLD, null, childAction);

		win = new PhotinoWindow(null)
			.SetTitle("Uncharted")
			.SetUseOsDefaultSize(false)
			.SetSize(1280, 800)
			.SetMinSize(1024, 640)
			.Center()
			.SetResizable(true)
			.SetDevToolsEnabled(devTools)
			.SetContextMenuEnabled(devTools)   // a real menu in dev, none in a release
			.SetGrantBrowserPermissions(true)
			.SetTemporaryFilesPath(dataDir)
			.RegisterCustomSchemeHandler("app", Serve)
			.RegisterWebMessageReceivedHandler((_, m) => OnMessage(m))
			.RegisterWindowCreatedHandler((_, _) => DarkBackground());

		// The panel's mark for the window itself — the dock's icon in the WM.
		var icon = Path.Combine(AppContext.BaseDirectory, "uncharted.png");
		if (FileIO.Exists(icon)) win.SetIconFile(icon);
	}

	// A dark ground behind the page, so the window doesn't flash white before
	// the web view draws its first frame.
	static GdkRGBA Ground = new()
	{
		r = 0x0F / 255.0, g = 0x0D / 255.0, b = 0x0A / 255.0, a = 1.0,
	};

	static void DarkBackground()
	{
		// Failures such as a missing native library are logged and the window stays light.
		try
		{
			// Every top-level window, not the first: a dev run adds the web
			// inspector.
			var list = gtk_window_list_toplevels();
			var n = 0;
			// A GList node holds the data pointer at offset 0 and the next pointer one pointer
			// further on.
			for (var node = list; node != 0; node = Marshal.ReadIntPtr(node, IntPtr.Size))
			{
				Paint(Marshal.ReadIntPtr(node));
				n++;
			}
			// Frees only the list nodes, not the windows.
			g_list_free(list);

			// The created handler can fire before GTK lists the window.
			if (n == 0) Log.Write("window: no dark ground (no GTK window yet)");
		}
		catch (Exception e) { Log.Write("window: no dark ground (" + e.Message + ")"); }
	}

	/// <summary>
	/// Held in a static field so the collector never frees the delegate while GTK still holds it as
	/// the "add" handler.
	/// </summary>
	static readonly AddedFn? added = (_, w, _) => Paint(w);

	static void Paint(nint widget)
	{
		if (widget == 0) return;

		// The web view draws its own buffer over anything its widget background
		// says, so it gets its own call; every other widget gets the override.
		var type = Marshal.PtrToStringAnsi(g_type_name_from_instance(widget)) ?? "";
		if (type == "WebKitWebView")
		{
			webkit_web_view_set_background_color(widget, ref Ground);
			Log.Write("window: dark ground on the view");
			return;
		}
		// State 0 is the normal state flag.
		gtk_widget_override_background_color(widget, 0, ref Ground);

		// Children may be added after the window is created: watch each
		// container's "add" signal, and walk the ones already there.
		if (!g_type_check_instance_is_a(widget, gtk_container_get_type())) return;
		g_signal_connect_data(widget, "add", added!, 0, 0, 0);

		// The list is newly allocated, so it must be freed below.
		var list = gtk_container_get_children(widget);
		for (var node = list; node != 0; node = Marshal.ReadIntPtr(node, IntPtr.Size))
		{
			Paint(Marshal.ReadIntPtr(node));
		}
		g_list_free(list);
	}

	Stream Serve(object _, string scheme, string url, out string contentType)
	{
		var path = url[(url.IndexOf("://", StringComparison.Ordinal) + 3)..];
		path = path[(path.IndexOf('/') is var slash and >= 0 ? slash : path.Length)..];

		var found = content.Get(path);
		if (found is { } item) { contentType = item.Mime; return new MemoryStream(item.Bytes); }

		// Anything the content doesn't hold answers empty.
		contentType = "text/plain";
		return new MemoryStream([]);
	}

	void OnMessage(string json)
	{
		var paths = new List<string>();
		foreach (Match m in FilePath.Matches(json)) paths.Add(Uri.UnescapeDataString(m.Groups[1].Value));

		// A message posted before the page's listeners exist is lost: hold
		// the early posts until the page says it is ready, then deliver them.
		if (json.Contains("\"t\":\"ready\""))
		{
			pageReady = true;
			// WebKit's processes run by now: .NET's SIGCHLD action is set again, so that every
			// process the launcher starts is seen to end.
			sigaction(SIGCHLD, childAction, null);
			// The held posts go out in the order they were posted, and before Message sees the
			// ready message.
			foreach (var held in early) win.SendWebMessage(held);
			early.Clear();
		}

		Message?.Invoke(json, paths.ToArray());
	}

	static readonly Regex FilePath = new("\"file://([^\"]+)\"");

	public void Run()
	{
		// Loaded straight off the scheme handler. The start-up flag rides the URL.
		win.Load(new Uri(Origin + "ui/index.html" + Environment.GetEnvironmentVariable("UNCHARTED_START")));
		WatchDevices();
		// Blocks until the window closes; only then is the watcher disposed.
		win.WaitForClose();
		devices?.Dispose();
	}

	// Gamepad-shaped hardware registers /dev/input nodes, and that is what the
	// mapping reads.
	FileSystemWatcher? devices;
	public Action? DevicesChanged;

	void WatchDevices()
	{
		try
		{
			devices = new FileSystemWatcher("/dev/input") { IncludeSubdirectories = false,
				NotifyFilter = NotifyFilters.FileName };
			// event nodes and the joystick API's js nodes alike.
			FileSystemEventHandler on = (_, e) =>
			{
				if (e.Name?.StartsWith("event") != true && e.Name?.StartsWith("js") != true) return;
				// Only Created and Deleted are wired, so anything else here is a removal.
				Log.Write($"devices: {(e.ChangeType == WatcherChangeTypes.Created ? "arrived" : "removed")} ({e.Name})");
				// This is raised on the watcher's thread, not the UI thread.
				DevicesChanged?.Invoke();
			};
			devices.Created += on;
			devices.Deleted += on;
			devices.EnableRaisingEvents = true;
		}
		catch (Exception x) { Log.Write("devices: no /dev/input watch (" + x.Message + ")"); }
	}

	public void Post(string json) => Invoke(() =>
	{
		// Runs inside Invoke, so the queue is only touched on the UI thread.
		if (!pageReady) { early.Add(json); return; }
		win.SendWebMessage(json);
	});

	// Marshal onto the window's UI thread.
	public void Invoke(Action a) => win.Invoke(a);

	// Photino owns and pumps the window; minimise/maximise/close are one call
	// each.
	public void Minimize() => Invoke(() => win.SetMinimized(true));
	/// <summary>
	/// Reading Maximized inside Invoke keeps the read and the toggle on the UI thread.
	/// </summary>
	public void ToggleMaximize() => Invoke(() => win.SetMaximized(!win.Maximized));
	public void Close() => Invoke(() => win.Close());

	// A notification the desktop shows regardless of focus; a failure to send
	// one is ignored.
	public void Attention(string title, string text)
		=> Invoke(() => { try { win.SendNotification(title, text); } catch { } });
	/// <summary>
	/// Only un-minimises; it does not raise or focus the window.
	/// </summary>
	public void Activate() => Invoke(() => win.SetMinimized(false));

	public string? PickFile(string title, string filterName, string pattern)
	{
		// Multi-select is off, so at most one path comes back; a cancel gives null.
		var picked = win.ShowOpenFile(title, null, false,
			new (string, string[])[] { (filterName, new[] { pattern }), ("All files", new[] { "*" }) });
		return picked is { Length: > 0 } ? picked[0] : null;
	}

	public string? PickFolder(string title)
	{
		var picked = win.ShowOpenFolder(title, null, false);
		return picked is { Length: > 0 } ? picked[0] : null;
	}

	const int SIGCHLD = 17;
	// The struct sigaction, held whole as bytes (152 on x86-64 Linux).
	readonly byte[] childAction = new byte[256];
	// Held for the window's life, so that .NET keeps its action.
	readonly PosixSignalRegistration childWatch;
	[DllImport("libc", EntryPoint = "sigaction")]
	static extern int sigaction(int signal, byte[]? action, byte[]? old);
	[DllImport("libgobject-2.0.so.0", EntryPoint = "g_signal_connect_data")]
	static extern ulong g_signal_connect_data(nint instance, string signal, AddedFn handler, nint data, nint destroy, int flags);
	[DllImport("libgobject-2.0.so.0", EntryPoint = "g_type_check_instance_is_a")]
	static extern bool g_type_check_instance_is_a(nint instance, nint container_type);
	[DllImport("libgobject-2.0.so.0", EntryPoint = "g_type_name_from_instance")]
	static extern nint g_type_name_from_instance(nint instance);
	[DllImport("libgtk-3.so.0", EntryPoint = "gtk_container_get_type")]
	static extern nint gtk_container_get_type();
	[DllImport("libgtk-3.so.0", EntryPoint = "gtk_container_get_children")]
	static extern nint gtk_container_get_children(nint container);
	[DllImport("libgtk-3.so.0", EntryPoint = "gtk_window_list_toplevels")]
	static extern nint gtk_window_list_toplevels();
	[DllImport("libglib-2.0.so.0", EntryPoint = "g_list_free")]
	static extern void g_list_free(nint list);
	/// <summary>
	/// Matches the "add" signal's arguments: container, child, user data.
	/// </summary>
	delegate void AddedFn(nint container, nint widget, nint data);
	[DllImport("libgtk-3.so.0", EntryPoint = "gtk_widget_override_background_color")]
	static extern void gtk_widget_override_background_color(nint widget, int state, ref GdkRGBA color);
	[DllImport("libwebkit2gtk-4.1.so.0", EntryPoint = "webkit_web_view_set_background_color")]
	static extern void webkit_web_view_set_background_color(nint view, ref GdkRGBA color);

	/// <summary>
	/// Four sequential doubles, matching the GdkRGBA layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct GdkRGBA { public double r, g, b, a; }
}
