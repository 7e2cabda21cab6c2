/*
 * Keeps one QueryWindow per open document, adding entries through Attach and removing them when
 * the document's Closed event fires. OpenAsync creates a new numbered document, and OpenFileAsync
 * reuses the window of a file that is already attached. ConnectAsync either lets the active window
 * change its own connection or runs the connect dialog on an active SQL document. RegisterCommands
 * binds the Query commands to whichever window Active finds for the active document, and
 * re-evaluates their enabled state when a window's state or the active document changes.
 */
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Database;

/// <summary>Tracks the query windows attached to open documents and registers the Query commands.</summary>
internal sealed partial class QueryWindows(IPluginContext context)
{
	/// <summary>
	/// Keyed by document; Attach overwrites any existing entry for the same document.
	/// </summary>
	private readonly Dictionary<IDocument, QueryWindow> _windows = [];
	/// <summary>
	/// Incremented before the document is created, so names stay unique for the session: the first
	/// call asks for SQLQuery1.sql, the second for SQLQuery2.sql, even if the first failed.
	/// </summary>
	private int _count;

	/// <summary>Called after the connect dialog returns a connection, before the document is attached.</summary>
	public Func<ConnectResult, Task> Connected { get; set; } = _ => Task.CompletedTask;

	/// <summary>
	/// Null when there is no active document or the active one has no window attached.
	/// </summary>
	public QueryWindow? Active => context.Documents.ActiveDocument is { } d && _windows.TryGetValue(d, out QueryWindow? w) ? w : null;

	public QueryWindow? For(IDocument document) => _windows.GetValueOrDefault(document);

	/// <summary>Fires when an attached window executes, with the script it ran.</summary>
	public event Action<QueryWindow, string>? Executed;

	/// <summary>Open a query document on an existing connection.</summary>
	public async Task<QueryWindow?> OpenAsync(DatabaseConnection connection, string? password, string? serverVersion, string? database = null, string? text = "")
	{
		IDocument? document = await context.Documents.NewAsync($"SQLQuery{++_count}.sql", text);
		return document is null ? null : Attach(document, connection, password, serverVersion, database);
	}

	/// <summary>Open a saved .sql file and attach it to an existing connection.</summary>
	public async Task<QueryWindow?> OpenFileAsync(string path, DatabaseConnection connection, string? password, string? database)
	{
		IDocument? document = await context.Documents.OpenAsync(path);
		// If the opened document already has a window, that window is returned and the connection
		// arguments are ignored.
		return document is null ? null : _windows.TryGetValue(document, out QueryWindow? window) ? window : Attach(document, connection, password, null, database);
	}

	/// <summary>Make <paramref name="document"/> a query window on <paramref name="connection"/>, kept until the
	/// document closes.</summary>
	public QueryWindow Attach(IDocument document, DatabaseConnection connection, string? password, string? serverVersion, string? database)
	{
		// The current Connected delegate is passed by value, so later reassigning the property
		// does not reach windows already attached.
		QueryWindow window = new(context, document, connection, password!, serverVersion, database, Connected);
		_windows[document] = window;
		// Removing the entry on close keeps closed documents out of the dictionary and out of
		// Active.
		document.Closed += (_, _) => _windows.Remove(document);
		window.Executed += (sender, script) => Executed?.Invoke(sender, script);
		// Command enablement depends on IsRunning, so every state change of the window must
		// re-query CanExecute.
		window.StateChanged += context.Commands.InvalidateCanExecute;
		// Refreshes at once so the Query commands become enabled for the newly attached window.
		context.Commands.InvalidateCanExecute();
		return window;
	}

	private async Task ConnectAsync()
	{
		// A query window already attached changes its own connection.
		if (Active is { } window)
		{
			await window.ChangeConnectionAsync();
			return;
		}

		IDocument? document = context.Documents.ActiveDocument;
		// Only SQL documents can be attached, which matches the CanExecute of the Connection
		// command.
		if (document?.Language?.Id != "sql")
		{
			return;
		}

		ConnectResult? result = await ConnectDialog.ShowAsync(context.Shell.MainWindow!);
		if (result is null)
		{
			return;
		}

		// Awaited before Attach, so its work completes before the window exists.
		await Connected(result);
		Attach(document, result.Connection, result.Password, result.ServerVersion, null);
	}

	public void RegisterCommands(Func<Task> newQuery)
	{
		context.Commands.Register(new CommandDefinition("database.newQuery", "New _Query", newQuery)
		{
			Menu = "File", Group = "open", Order = 8, Icon = "script", ToolbarMenu = "New"
		});

		Add("query.connection", "_Connection…", null, "server", "connection", 0, ConnectAsync,
			() => context.Documents.ActiveDocument?.Language?.Id == "sql");
		// Execute and Parse are enabled only while the window is idle; Cancel is enabled only
		// while it runs.
		Add("query.execute", "_Execute", "F5", "run", "run", 10, () => Active?.ExecuteAsync() ?? Task.CompletedTask, () => Active is { IsRunning: false });
		Add("query.parse", "_Parse", "Ctrl+F5", "task-list", "run", 11, () => Run(() => Active?.Parse()), () => Active is { IsRunning: false });
		Add("query.cancel", "Cancel E_xecuting Query", "Alt+Pause", "stop", "run", 12, () => Run(() => Active?.Cancel()), () => Active is { IsRunning: true });
		Add("query.grid", "Results to _Grid", "Ctrl+D", "table", "results", 20, () => Run(() => Active?.SetMode(ResultsMode.Grid)), () => Active is not null);
		Add("query.text", "Results to _Text", "Ctrl+T", "output", "results", 21, () => Run(() => Active?.SetMode(ResultsMode.Text)), () => Active is not null);
		Add("query.pane", "Show Results _Pane", "Ctrl+R", null, "results", 22, () => Run(() => Active?.ToggleResultsPane()), () => Active is not null);
		// Active follows the active document, so switching documents must refresh every command's
		// enabled state.
		context.Documents.ActiveDocumentChanged += (_, _) => context.Commands.InvalidateCanExecute();
	}

	/// <summary>
	/// Wraps a synchronous action in the Func&lt;Task&gt; shape that command registration expects.
	/// </summary>
	private static Task Run(Action action)
	{
		action();
		return Task.CompletedTask;
	}

	private void Add(string id, string title, string? gesture, string? icon, string group, int order, Func<Task> execute, Func<bool> canExecute) =>
		context.Commands.Register(new CommandDefinition(id, title, execute)
		{
			Menu = "Query", Group = group, Order = order, Gesture = gesture, BindGesture = false, Icon = icon, CanExecute = canExecute
		});
}
