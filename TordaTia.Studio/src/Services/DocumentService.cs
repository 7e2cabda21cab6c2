/*
 * Keeps the editor's open documents in step with the dock layout. It reads files into
 * `EditorDocument` instances and registers each one with the dock. Dock activation and close
 * events are mapped back to documents through a dockable lookup. Closes of unsaved documents are
 * routed through a save prompt before they are allowed to finish. The service also tracks the
 * active document, a most-recently-used order and a stack of closed paths, and resolves each
 * document's language and highlighting whenever its name or path changes.
 */
using Avalonia.Controls;
using AvaloniaEdit.Highlighting;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Core;
using Dock.Model.Core.Events;
using TordaTia.Core;
using TordaTia.Sdk;
using System.Diagnostics;
using System.Text;
using System.Xml;
using IDocument = TordaTia.Sdk.IDocument;
using IShell = TordaTia.Sdk.IShell;

namespace TordaTia.Studio.Services;

/// <summary>Owns the editor documents: opening, saving and layout membership.</summary>
internal sealed class DocumentService : IDocumentService
{
    // macOS and Windows file systems are case-insensitive, so paths differing
    // only in case refer to the same document.
    public static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase
        : OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    private readonly DockHost _dock;
    private readonly LanguageRegistry _languages;
    private readonly SyntaxHighlighting _highlighting;
    private readonly IShell _shell;
    private readonly SettingsStore _settings;
    private readonly List<EditorDocument> _documents = [];
    /// <summary>
    /// Maps each dock dockable back to its document so that activation and close events from the
    /// dock can be traced to a document. Entries are added in Add and removed in Remove.
    /// </summary>
    private readonly Dictionary<IDockable, EditorDocument> _byDockable = [];
    /// <summary>
    /// Documents whose close has already been approved, either by a save or by a "Don't Save"
    /// answer. NeedsSavePrompt skips these, so a close retried after the prompt does not ask a
    /// second time.
    /// </summary>
    private readonly HashSet<EditorDocument> _closeConfirmed = [];
    /// <summary>
    /// Most recent first, with Touch moving a document to the front. When the active document
    /// closes, the head of this list can become the new active document.
    /// </summary>
    private readonly List<EditorDocument> _mostRecentlyUsed = [];
    /// <summary>
    /// File paths of closed file-backed documents, with the last one closed on top;
    /// ReopenClosedAsync pops from here.
    /// </summary>
    private readonly Stack<string> _closedPaths = new();
    /// <summary>
    /// Cache keyed by language id. A null value records a definition that failed to load, so
    /// loading it is not tried again.
    /// </summary>
    private readonly Dictionary<string, IHighlightingDefinition?> _customHighlighting =
        new(StringComparer.Ordinal);

    private EditorDocument? _active;
    /// <summary>
    /// Only ever incremented, so untitled names are not reused after their documents close.
    /// </summary>
    private int _untitledCount;

    public DocumentService(DockHost dock, LanguageRegistry languages,
        SyntaxHighlighting highlighting, IShell shell, SettingsStore settings)
    {
        _dock = dock;
        _languages = languages;
        _highlighting = highlighting;
        _shell = shell;
        _settings = settings;
        highlighting.ThemeChanged += () =>
        {
            foreach (var document in _documents)
                document.SetTheme(highlighting.Theme);
        };

        // Both active and focused changes go to the same handler; SetActive ignores a repeat of
        // the current document.
        dock.Factory.ActiveDockableChanged += (_, e) => OnDockableActivated(e.Dockable);
        dock.Factory.FocusedDockableChanged += (_, e) => OnDockableActivated(e.Dockable);
        dock.Factory.DockableClosing += OnDockableClosing;
        dock.Factory.DockableClosed += OnDockableClosed;
    }

    public event EventHandler? ActiveDocumentChanged;
    public event EventHandler? DocumentsChanged;
    public event EventHandler? DocumentStateChanged;
    public event Action<EditorDocument>? DocumentOpened;
    public event Action<EditorDocument>? DocumentClosed;
    public event Action<EditorDocument>? DocumentLanguageChanged;
    public event Action<EditorDocument>? DocumentSaved;
    public event Action<string, string>? PathRenamed;

    public EditorDocument? Active => _active;
    public IReadOnlyList<EditorDocument> Open => _documents;
    public bool CanReopenClosed => _closedPaths.Count > 0;

    public EditorDocument? FindByDockable(IDockable dockable) =>
        _byDockable.GetValueOrDefault(dockable);

    /// <summary>
    /// Only the argument is normalised with GetFullPath. Stored paths are compared as they are,
    /// which works because OpenAsync stores full paths.
    /// </summary>
    public EditorDocument? FindByPath(string path) => _documents.FirstOrDefault(d =>
        string.Equals(d.FilePath, Path.GetFullPath(path), PathComparison));

    /// <summary>Whether closing <paramref name="document"/> needs a save prompt first.</summary>
    public bool NeedsSavePrompt(EditorDocument document) =>
        document.IsDirty && !_closeConfirmed.Contains(document);

    IDocument? IDocumentService.ActiveDocument => _active;
    IReadOnlyList<IDocument> IDocumentService.Documents => _documents;

    public Task<IDocument?> OpenAsync(string path, int? line = null) =>
        OpenAsync(path, line, activate: true);

    public async Task<EditorDocument?> OpenInBackgroundAsync(string path)
    {
        // Add places the new dockable in the dock, which may make it active through dock events
        // even though activate is false. The previously active document is restored if that
        // happened.
        var previous = Active;
        var document = await OpenAsync(path, null, activate: false) as EditorDocument;
        if (previous != null && !ReferenceEquals(Active, previous))
            Activate(previous);
        return document;
    }

    private async Task<IDocument?> OpenAsync(string path, int? line, bool activate)
    {
        var fullPath = Path.GetFullPath(path);
        // An already open document is reused, so opening the same file twice focuses the existing
        // tab and does not read the file again.
        var document = _documents.FirstOrDefault(d =>
            string.Equals(d.FilePath, fullPath, PathComparison));

        if (document == null)
        {
            string text;
            Encoding encoding;
            try
            {
                // Reading defaults to UTF-8 without a BOM, but a byte-order mark switches the
                // decoder. CurrentEncoding is read after the whole file so that it reflects the
                // detected encoding.
                using var reader = new StreamReader(fullPath, new UTF8Encoding(false),
                    detectEncodingFromByteOrderMarks: true);
                text = await reader.ReadToEndAsync();
                encoding = reader.CurrentEncoding;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                await _shell.ShowMessageAsync("Open File",
                    $"Could not open '{fullPath}'.\n\n{e.Message}", "OK");
                return null;
            }

            // A NUL character in the decoded text is taken as a sign of a binary file.
            if (text.Contains('\0'))
            {
                await _shell.ShowMessageAsync("Open File",
                    $"'{Path.GetFileName(fullPath)}' looks like a binary file and can't be opened in the text editor.",
                    "OK");
                return null;
            }

            document = Add(fullPath, text, encoding, "");
            _settings.AddRecentFile(fullPath);
        }

        // A background open returns here, so any requested line is not applied.
        if (!activate)
            return document;

        Activate(document);
        if (line is int target)
            document.GoToLine(target);
        return document;
    }

    public EditorDocument OpenReadOnly(string uri, string title, string text,
        string? languageFrom)
    {
        // Read-only documents are identified by their URI. A repeat call with the same URI
        // reactivates the existing document and ignores the new title and text.
        var document = _documents.FirstOrDefault(d => d.SourceUri == uri);
        document ??= Add(null, text, new UTF8Encoding(false), title,
            readOnlyUri: uri, languageFrom: languageFrom ?? title);
        Activate(document);
        return document;
    }

    public EditorDocument NewDocument()
    {
        // Pre-increment makes the first untitled document "Untitled-1".
        var document = Add(null, "", new UTF8Encoding(false),
            $"Untitled-{++_untitledCount}");
        Activate(document);
        return document;
    }

    public Task<IDocument> NewAsync(string title, string text)
    {
        var document = Add(null, "", new UTF8Encoding(false), title);
        document.Editor.Document.Text = text;
        // The caret is placed at the start of the supplied text.
        document.Editor.CaretOffset = 0;
        Activate(document);
        return Task.FromResult<IDocument>(document);
    }

    public Task<bool> SaveAsync(EditorDocument document)
    {
        // A read-only document counts as saved, so SaveAllAsync and close prompts continue past
        // it.
        if (document.IsReadOnly)
            return Task.FromResult(true);
        return document.FilePath != null ? WriteAsync(document, document.FilePath) : SaveAsAsync(document);
    }

    public async Task<bool> SaveAsAsync(EditorDocument document)
    {
        var file = await _shell.Ui.Files.SaveFileAsync(new RiverBirch.SaveFileOptions("Save As")
        {
            SuggestedName = document.Title
        });

        // A cancelled dialog gives a null file and therefore false.
        var path = file?.LocalPath;
        if (path == null || !await WriteAsync(document, path))
            return false;

        // The new path may have a different extension, so the language is resolved again.
        ApplyLanguage(document);
        return true;
    }

    public Task<bool> SaveAllAsync() => SaveAllAsync(includeUntitled: false);

    public async Task<bool> SaveAllAsync(bool includeUntitled)
    {
        // The dirty set is snapshotted with ToList. The loop stops at the first failed save and
        // returns false.
        foreach (var document in _documents.Where(d => d.IsDirty).ToList())
        {
            if (document.FilePath == null && !includeUntitled)
                continue;
            if (!await SaveAsync(document))
                return false;
        }
        return true;
    }

    public async Task<bool> CloseAsync(EditorDocument document)
    {
        if (!_closeConfirmed.Contains(document) &&
            !await ConfirmCloseAsync([document]))
            return false;

        // The document is marked confirmed before CloseDockable so that OnDockableClosing lets the
        // close through. OnDockableClosed normally calls Remove, so the Contains check avoids
        // removing the document twice.
        _closeConfirmed.Add(document);
        _dock.Factory.CloseDockable(document.Dockable);
        if (_documents.Contains(document))
            Remove(document);
        return true;
    }

    /// <summary>
    /// A copy of the list is used because each close removes an entry from _documents.
    /// </summary>
    public Task<bool> CloseAllAsync() => CloseManyAsync(_documents.ToArray());

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> itself or a file inside it.</summary>
    public static bool IsUnder(string? path, string folder)
    {
        if (path == null)
            return false;

        // Trailing separators are trimmed, so "/src/" and "/src" give the same prefix. Appending
        // the separator keeps "/src2/a.cs" from matching the folder "/src".
        var prefix = Path.GetFullPath(folder).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return string.Equals(path, prefix, PathComparison) ||
            path.StartsWith(prefix + Path.DirectorySeparatorChar, PathComparison);
    }

    /// <summary>Closes every open document at or below <paramref name="folder"/>.</summary>
    public Task<bool> CloseUnderAsync(string folder)
    {
        var affected = new List<EditorDocument>();
        affected.AddRange(_documents.Where(d => IsUnder(d.FilePath, folder)));
        return CloseManyAsync(affected);
    }

    public async Task<bool> CloseManyAsync(IReadOnlyList<EditorDocument> documents)
    {
        // One combined prompt covers every dirty document. Each later CloseAsync then finds it
        // confirmed and does not ask again.
        if (!await ConfirmCloseAsync(documents))
            return false;
        foreach (var document in documents)
            await CloseAsync(document);
        return true;
    }

    /// <summary>
    ///     Prompts to save any of <paramref name="documents"/> with unsaved changes. Returns
    ///     false if the user cancels or a save fails; after a true result the prompted
    ///     documents can be closed without asking again.
    /// </summary>
    private async Task<bool> ConfirmCloseAsync(IReadOnlyCollection<EditorDocument> documents)
    {
        var dirty = documents.Where(NeedsSavePrompt).ToList();
        if (dirty.Count == 0)
            return true;

        // With several dirty documents none is activated; they are listed by path or title in the
        // message instead.
        if (dirty.Count == 1)
            Activate(dirty[0]); // the document being asked about should be visible

        var message = dirty.Count == 1
            ? $"Save changes to {dirty[0].Title}?"
            : "Save changes to the following documents?\n\n" +
              string.Join('\n', dirty.Select(d => d.FilePath ?? d.Title));

        var answer = await _shell.ShowMessageAsync("Save Changes", message,
            "_Save", "Do_n't Save", "Cancel");
        Log.Write($"Save prompt for {dirty.Count} document(s): {answer ?? "dismissed"}");

        // Any answer other than Save or Don't Save, including a dismissed dialog (null), cancels
        // the close.
        if (answer == "Save")
        {
            foreach (var document in dirty)
            {
                // If a save fails, false is returned and none of the prompted documents is marked
                // confirmed.
                if (!await SaveAsync(document))
                    return false;
            }
        }
        else if (answer != "Don't Save")
        {
            return false;
        }

        // After "Don't Save" the documents stay dirty but are confirmed, so the following close
        // proceeds without asking again.
        foreach (var document in dirty)
            _closeConfirmed.Add(document);
        return true;
    }

    public async Task ReopenClosedAsync()
    {
        // Paths whose files no longer exist are popped and discarded. At most one document is
        // reopened per call.
        while (_closedPaths.TryPop(out var path))
        {
            if (!File.Exists(path))
                continue;
            await OpenAsync(path);
            return;
        }
    }

    public void ApplySettings()
    {
        foreach (var document in _documents)
            document.ApplySettings(_settings.Current.Editor);
    }

    public void OnPathRenamed(string oldPath, string newPath)
    {
        foreach (var document in _documents)
        {
            var path = document.FilePath;
            if (path == null)
                continue;
            if (string.Equals(path, oldPath, PathComparison))
                document.SetPath(newPath);
            else if (path.StartsWith(oldPath.TrimEnd(Path.DirectorySeparatorChar) +
                                     Path.DirectorySeparatorChar, PathComparison))
                document.SetPath(Path.Combine(newPath, Path.GetRelativePath(oldPath, path)));
            else
                continue;

            // Only documents whose path actually changed get their language resolved again.
            ApplyLanguage(document);
        }
        PathRenamed?.Invoke(oldPath, newPath);
    }

    public IReadOnlyList<EditorDocument> MostRecentlyUsed => _mostRecentlyUsed;

    public void Show(EditorDocument document)
    {
        if (_documents.Contains(document))
            Activate(document);
    }

    private EditorDocument Add(string? path, string text, Encoding encoding,
        string untitledName, string? readOnlyUri = null, string? languageFrom = null)
    {
        // The language is applied before the document joins _documents, so ApplyLanguage raises no
        // DocumentLanguageChanged for a document that is still being added.
        var document = new EditorDocument(path, untitledName, text, encoding,
            _settings.Current.Editor, _highlighting);
        if (readOnlyUri != null)
            document.MakeReadOnly(readOnlyUri);
        ApplyLanguage(document, languageFrom);
        document.StateChanged += () => DocumentStateChanged?.Invoke(this, EventArgs.Empty);

        _documents.Add(document);
        // The dockable is registered in the lookup before it is added to the dock, so dock events
        // raised by AddDockable can already find the document.
        _byDockable[document.Dockable] = document;
        _dock.Factory.AddDockable(_dock.Documents, document.Dockable);
        DocumentsChanged?.Invoke(this, EventArgs.Empty);
        DocumentOpened?.Invoke(document);
        return document;
    }

    private void Remove(EditorDocument document)
    {
        Log.Write($"Closed {document.FilePath ?? document.Title}");
        // Closed notifications fire while the document is still listed in Open and in the lookups.
        DocumentClosed?.Invoke(document);
        document.RaiseClosed();
        _documents.Remove(document);
        _byDockable.Remove(document.Dockable);
        _closeConfirmed.Remove(document);
        _mostRecentlyUsed.Remove(document);

        // Only file-backed documents can be reopened, so untitled and read-only documents are not
        // pushed.
        if (document.FilePath is { } path)
            _closedPaths.Push(path);

        if (ReferenceEquals(_active, document))
        {
            // The dock's new active dockable in the same dock wins if it is an editor document.
            // Otherwise the head of the MRU list is used, which no longer contains the closed
            // document and may be null.
            SetActive(document.Dockable.Owner is IDock { ActiveDockable: { } active } &&
                      _byDockable.TryGetValue(active, out var replacement)
                ? replacement
                : _mostRecentlyUsed.FirstOrDefault());
        }
        DocumentsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Activate(EditorDocument document)
    {
        _dock.Activate(document.Dockable);
        SetActive(document);
        document.FocusEditor();
    }

    private void OnDockableActivated(IDockable? dockable)
    {
        // A dock Document that is not an editor document clears the active document. Other
        // dockables, such as tool panes, leave it unchanged.
        if (dockable != null && _byDockable.TryGetValue(dockable, out var document))
            SetActive(document);
        else if (dockable is Document)
            SetActive(null);
    }

    private void SetActive(EditorDocument? document)
    {
        // Re-activating the current document returns early, so neither the MRU order nor the event
        // changes.
        if (ReferenceEquals(_active, document))
            return;
        _active = document;
        if (document != null)
            Touch(document);
        ActiveDocumentChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Touch(EditorDocument document)
    {
        _mostRecentlyUsed.Remove(document);
        _mostRecentlyUsed.Insert(0, document);
    }

    /// <summary>
    ///     Intercepts closes of unsaved documents to ask about saving. The close is
    ///     cancelled first and retried once the user has answered.
    /// </summary>
    private void OnDockableClosing(object? sender, DockableClosingEventArgs e)
    {
        if (e.Dockable == null || !_byDockable.TryGetValue(e.Dockable, out var document))
            return;
        if (!NeedsSavePrompt(document))
            return;

        Log.Write($"Deferring close of unsaved {document.Title} to a prompt");
        // The close is cancelled now and retried from a posted UI-thread callback, after the dock
        // has finished handling this event. CloseAsync then prompts, marks the document confirmed
        // and closes the dockable again.
        e.Cancel = true;
        _shell.Ui.Thread.Post(() => _ = CloseAsync(document));
    }

    private void OnDockableClosed(object? sender, DockableClosedEventArgs e)
    {
        if (e.Dockable != null && _byDockable.TryGetValue(e.Dockable, out var document))
            Remove(document);
    }

    private async Task<bool> WriteAsync(EditorDocument document, string path)
    {
        try
        {
            await document.WriteAsync(path);
            // DocumentSaved is raised only after a successful write.
            DocumentSaved?.Invoke(document);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await _shell.ShowMessageAsync("Save",
                $"Could not save '{path}'.\n\n{e.Message}", "OK");
            return false;
        }
    }

    /// <summary>
    ///     Re-resolves the language and highlighting of every document.
    /// </summary>
    public void ReapplyLanguages()
    {
        // A snapshot is iterated so that handlers of DocumentLanguageChanged cannot disturb the
        // loop.
        foreach (var document in _documents.ToList())
            ApplyLanguage(document);
    }

    private void ApplyLanguage(EditorDocument document, string? languageFrom = null)
    {
        // The name used for language detection is the file path first, then languageFrom, then the
        // title only if it has an extension. For example, "notes.md" is used but "Untitled-1"
        // gives null.
        var naming = document.FilePath ?? languageFrom ??
            (Path.HasExtension(document.Title) ? document.Title : null);
        LanguageDefinition? language = naming == null ? null : _languages.FindForFile(naming);
        // The legacy AvaloniaEdit highlighting is computed only when the grammar-based resolution
        // returns no choice.
        var choice = _highlighting.Resolve(language, naming);
        document.SetLanguage(language, choice, choice == null
            ? ResolveLegacyHighlighting(language, naming)
            : null);
        // This is skipped while Add is still building the document, since it is not yet in
        // _documents.
        if (_documents.Contains(document))
            DocumentLanguageChanged?.Invoke(document);
    }

    /// <summary>
    ///     Resolves highlighting for a language that doesn't ship its own grammar: a custom
    ///     .xshd definition takes priority, then an AvaloniaEdit built-in, then one
    ///     registered for the extension.
    /// </summary>
    private IHighlightingDefinition? ResolveLegacyHighlighting(
        LanguageDefinition? language, string? path)
    {
        if (language?.HighlightingDefinition is { } open)
        {
            // The definition stream is opened and parsed at most once per language id. Both
            // successes and failures are cached.
            if (!_customHighlighting.TryGetValue(language.Id, out var definition))
            {
                try
                {
                    using var stream = open();
                    using var reader = XmlReader.Create(stream);
                    definition = AvaloniaEdit.Highlighting.Xshd.HighlightingLoader.Load(
                        reader, HighlightingManager.Instance);
                }
                catch (Exception e) when (e is XmlException or IOException
                    or HighlightingDefinitionInvalidException)
                {
                    Trace.WriteLine(
                        $"Invalid highlighting definition for '{language.Id}': {e.Message}");
                    definition = null;
                }
                _customHighlighting[language.Id] = definition;
            }
            if (definition != null)
                return definition;
        }

        // A built-in definition is used only when its name is known to AvaloniaEdit's
        // HighlightingManager.
        if (language?.Highlighting is { } builtInName &&
            HighlightingManager.Instance.GetDefinition(builtInName) is { } builtIn)
            return builtIn;

        // The last resort is the definition registered for the file extension, such as ".cs".
        return path != null
            ? HighlightingManager.Instance.GetDefinitionByExtension(Path.GetExtension(path))
            : null;
    }
}
