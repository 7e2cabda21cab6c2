using Avalonia.Controls;

namespace TordaTia.Sdk;

/// <summary>
/// One tool window a helper contributes: a title, a default spot, and a way to
/// build its content.
/// </summary>
public sealed class ToolWindowDefinition
{
	/// <summary>
	/// Id and title must be non-blank, and the content comes from a factory, not a ready-made
	/// control.
	/// </summary>
	public ToolWindowDefinition(string id, string title, ToolWindowLocation location,
		Func<Control> createContent)
	{
		// Null, empty or whitespace-only values throw here, so no definition exists without an id
		// and title.
		ArgumentException.ThrowIfNullOrWhiteSpace(id);
		ArgumentException.ThrowIfNullOrWhiteSpace(title);
		ArgumentNullException.ThrowIfNull(createContent);
		Id = id;
		Title = title;
		Location = location;
		CreateContent = createContent;
	}

	public string Id { get; }
	public string Title { get; }
	/// <summary>
	/// Location is taken as given, with no check.
	/// </summary>
	public ToolWindowLocation Location { get; }
	public Func<Control> CreateContent { get; }

	/// <summary>
	/// Extra hints for how the window appears by default, in
	/// <see cref="ToolWindowDefault"/>.
	/// </summary>
	public ToolWindowDefault? Default { get; init; }

	/// <summary>Where the window sorts among the others.</summary>
	public int Order { get; init; }

	/// <summary>
	/// An icon identifier, resolved by the shell's
	/// <see cref="IShell.CreateIcon"/>; the title is shown where there's no such icon.
	/// </summary>
	public string? Icon { get; init; }
}

/// <summary>
/// A file the shell holds open for editing, so an extension that edits
/// files can borrow the shell's editor rather than bring its own.
/// </summary>
public interface IDocument
{
	/// <summary>The file's full path: what "already open" means, and what saving writes to.</summary>
	string FilePath { get; }

	string Title { get; }
	LanguageDefinition Language { get; }

	/// <summary>Unsaved changes?</summary>
	bool IsDirty { get; }

	/// <summary>The whole of what's in the editor right now.</summary>
	string Text { get; }

	/// <summary>Where the cursor sits, for a helper that links back into the text
	/// — line 1, column 1 where the host doesn't track it.</summary>
	(string Text, int Line, int Column) Selection => ("", 1, 1);

	/// <summary>Puts the cursor on this spot — what a helper's link back into the
	/// text lands on.</summary>
	void GoTo(int line, int column) { }

	/// <summary>The whole of what's in the editor, replaced in one step.
	/// False where the host can't.</summary>
	bool ReplaceText(string text) => false;

	/// <summary>Blocks above and below the editor in this document's own tab
	/// — nothing, where the host has no room for them.</summary>
	void SetPanels(DocumentPanels panels) { }

	/// <summary>Runs for a key gesture while this document is active.
	/// Gestures use Avalonia's KeyGesture syntax ("F7", "Alt+End").</summary>
	void SetKeyHandler(string gesture, Func<Task> handler) { }

	/// <summary>The user closed this document's tab.</summary>
	event EventHandler? Closed { add { } remove { } }
}

/// <summary>
/// What an <see cref="IDocument"/> puts around the editor in its own tab.
/// A null block collapses out; null throughout is a plain editor tab.
/// </summary>
public sealed class DocumentPanels
{
	/// <summary>The height of <see cref="Bottom"/> when the block appears.</summary>
	public double BottomHeight { get; init; } = 260;

	/// <summary>Above the editor.</summary>
	public Avalonia.Controls.Control? Top { get; init; }

	/// <summary>
	/// Below the editor, sized by BottomHeight, which is 260 unless set. Null leaves no bottom
	/// block.
	/// </summary>
	public Avalonia.Controls.Control? Bottom { get; init; }

	/// <summary>A strip at the document's bottom edge.</summary>
	public Avalonia.Controls.Control? Status { get; init; }
}

/// <summary>
/// Document access for helpers — the shell holds the open files and their
/// tabs, so which one's active, opening one and saving them is a service.
/// </summary>
public interface IDocumentService
{
	/// <summary>
	/// Null when no document is active.
	/// </summary>
	IDocument? ActiveDocument { get; }
	IReadOnlyList<IDocument> Documents { get; }

	/// <summary>The active document changed — a helper's panel keeps up by
	/// refreshing on this.</summary>
	event EventHandler ActiveDocumentChanged;

	/// <summary>Opens (or brings forward) the file at <paramref name="path"/> —
	/// <paramref name="line"/> puts the cursor on that line.</summary>
	Task<IDocument> OpenAsync(string path, int? line = null);

	/// <summary>A new tab titled <paramref name="title"/> with <paramref name="text"/>
	/// already in it — null where the host can't open one.</summary>
	Task<IDocument?> NewAsync(string title, string text) => Task.FromResult<IDocument?>(null);

	/// <summary>Saves every open document. False when any wasn't saved; true
	/// when everything saved.</summary>
	Task<bool> SaveAllAsync();
}
