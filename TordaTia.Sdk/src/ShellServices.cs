using Avalonia.Controls;
using RiverBirch;
using RiverBirch.Avalonia;

namespace TordaTia.Sdk;

/// <summary>
/// What extension code can ask of the shell that hosts it. Everything here is
/// UI that belongs to that window; an extension never reaches for the window
/// itself, so hosts stay swappable.
/// </summary>
public interface IShell
{
	/// <summary>
	/// The window, for things that genuinely are window-shaped and that dialogs
	/// need as their parent.
	/// </summary>
	Window MainWindow { get; }

	/// <summary>Shows <paramref name="text"/> as the shell's status text.</summary>
	void SetStatus(string text);

	/// <summary>Shows a message with the given buttons; the answer is the button chosen.</summary>
	Task<string?> ShowMessageAsync(string title, string message, params string[] buttons);

	/// <summary>Asks the user for a line of text, starting from <paramref name="initialValue"/>.</summary>
	Task<string?> PromptAsync(string title, string label, string initialValue = "");

	/// <summary>
	/// The shell's UI services, parented to the main window, with dialogs
	/// served by the shell's own <see cref="ShowMessageAsync"/> and
	/// <see cref="PromptAsync"/>.
	/// </summary>
	RiverBirch.UiServices Ui => AvaloniaUi.For(() => MainWindow) with
	{
		// The shell's own styled dialogs, not the platform's.
		Dialogs = new ShellDialogs(this),
	};

	/// <summary>
	/// The product name, for user-facing copy: notification bodies, dialog
	/// fallbacks, attribution.
	/// </summary>
	string ProductName => "TordaTia Studio";

	/// <summary>
	/// Puts up a list and takes the user's choice. Null when the user
	/// cancelled, and always where the shell has no list to offer.
	/// </summary>
	Task<int?> ChooseAsync(string placeholder, IReadOnlyList<ChoiceItem> items)
		=> Task.FromResult<int?>(null);

	/// <summary>
	/// Shows (or, with no text, clears) an item in the status bar under
	/// <paramref name="id"/>, so two callers don't share a line.
	/// </summary>
	/// <param name="commandId">What clicking the item runs. Null = no click behavior.</param>
	void SetStatusItem(string id, string text, string? tooltip = null, string? commandId = null) { }

	/// <summary>
	/// Runs a process in a terminal beside the app and returns immediately.
	/// Does nothing where there are no terminals.
	/// </summary>
	void RunInTerminal(string title, string fileName, IReadOnlyList<string> arguments, string workingDirectory,
		IReadOnlyDictionary<string, string>? environment = null) { }

	/// <summary>
	/// A control for an icon identifier from <see cref="ToolWindowDefinition.Icon"/>
	/// — null when this shell has no icon to offer, which callers treat as
	/// "show the text instead".
	/// </summary>
	Control? CreateIcon(string icon) => null;

	/// <summary>
	/// A control that renders Markdown — null when there's no renderer here,
	/// where callers show the text itself.
	/// </summary>
	IMarkdownView? CreateMarkdownView() => null;

	/// <summary>
	/// New Project, starting from <paramref name="templateId"/> when that
	/// names a template.
	/// </summary>
	Task NewProjectAsync(string? templateId = null) => Task.CompletedTask;

	/// <summary>
	/// Opens the solution file at <paramref name="path"/> as the active one.
	/// </summary>
	void OpenSolution(string path) { }

	/// <summary>Runs the work as a task the shell may offer to cancel. True when it
	/// ran to the end, false when it was cancelled. Shells without a cancel
	/// run the work to the end and answer true.</summary>
	async Task<bool> RunStoppableAsync(Func<CancellationToken, Task> run)
	{
		// No cancel is offered, so the work always runs with a token that never fires. Exceptions
		// from run reach the caller.
		await run(CancellationToken.None);
		return true;
	}

	/// <summary>
	/// False unless a shell tracks running work of its own.
	/// </summary>
	bool IsRunning => false;
}

/// <summary>
/// One entry in a <see cref="IShell.ChooseAsync"/> list — everything but
/// the title optional.
/// </summary>
public record ChoiceItem(string Title, string? Detail = null, string? Hint = null);

/// <summary>
/// The dialogs of <see cref="IShell.Ui"/>, passed on to the shell's own.
/// </summary>
internal sealed class ShellDialogs : IDialogs
{
	public ShellDialogs(IShell shell)
	{
		shell_ = shell;
	}

	/// <summary>
	/// The buttons go to the shell unchanged, and the shell's answer comes back as is.
	/// </summary>
	public Task<string?> ShowMessageAsync(string title, string message, params string[] buttons)
		=> shell_.ShowMessageAsync(title, message, buttons);

	/// <summary>
	/// The message becomes the shell prompt's label.
	/// </summary>
	public async Task<string?> PromptAsync(string title, string message, string initial = "", string okLabel = "OK", bool exact = false)
	{
		var value = await shell_.PromptAsync(title, message, initial);
		// Exact answers come back untouched, surrounding whitespace included. A cancel (null)
		// passes straight through.
		if (exact || value == null)
			return value;

		// Trimmed, and nothing at all counts as no answer.
		var trimmed = value.Trim();
		// "  " becomes null, and " x " becomes "x".
		return trimmed.Length > 0 ? trimmed : null;
	}

	readonly IShell shell_;
}
