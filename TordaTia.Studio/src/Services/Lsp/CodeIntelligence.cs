/*
 * Connects every open editor document to its language server and to the registered completion
 * providers, and handles completion, hover, signature help, navigation, rename, quick actions,
 * formatting and outlining. The constructor subscribes to document and server events. Opening a
 * document attaches a per-document Attachment and then tracks it. Closing untracks the document
 * and then detaches it. Server notifications look up that Attachment to refresh its structure,
 * semantic tokens, inlay hints, markers or diagnostic squiggles. Only one completion popup and one
 * pending completion resolve are kept for all documents, and each new request cancels the one
 * before it. Workspace edits from rename, quick actions or the server itself go through
 * ApplyWorkspaceEditAsync, which runs file operations first and then applies text edits only after
 * every target file is open.
 */
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio.Views;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// Code intelligence: completion, hover, signature help, navigation, rename, quick actions and
/// formatting, driven by the language server for each open document and by the registered
/// completion providers. A document gets a <see cref="DiagnosticRenderer"/> as a background
/// renderer which draws squiggles for the diagnostics the server pushes.
/// </summary>
internal sealed class CodeIntelligence
{
    private readonly LanguageServerManager _servers;
    private readonly CompletionProviderRegistry _completionProviders;
    private readonly DocumentService _documents;
    private readonly IShell _shell;
    private readonly SyntaxHighlighting _highlighting;
    /// <summary>
    /// Settings are read through this delegate on every call, so the attachments' checks see the
    /// current editor settings without being rebuilt.
    /// </summary>
    private readonly Func<EditorSettings> _settings;
    /// <summary>
    /// Maps each attached document to its Attachment. Attach adds the entry when a document opens
    /// and Detach removes it when the document closes. Every server event below looks documents up
    /// here, so an event for a document that isn't attached is ignored.
    /// </summary>
    private readonly Dictionary<EditorDocument, Attachment> _attached = new();
    /// <summary>
    /// Shared by all documents, so at most one completion popup is tracked. A window's Closed
    /// handler clears this field only if it still refers to that window.
    /// </summary>
    private CompletionWindow? _completionWindow;
    /// <summary>
    /// Each completion or resolve request replaces its source and cancels the previous one, so only
    /// the newest request can show or update the popup.
    /// </summary>
    private CancellationTokenSource? _completionCancellation;
    private CancellationTokenSource? _resolveCancellation;

    public CodeIntelligence(LanguageServerManager servers, CompletionProviderRegistry completionProviders, DocumentService documents, IShell shell, SyntaxHighlighting highlighting, Func<EditorSettings> settings)
    {
        _servers = servers;
        _completionProviders = completionProviders;
        _documents = documents;
        _shell = shell;
        _highlighting = highlighting;
        _settings = settings;

        // Attach runs before Track, so the Attachment is already in _attached by the time
        // DocumentTracked can fire for this document.
        documents.DocumentOpened += document =>
        {
            Attach(document);
            servers.Track(document);
        };
        // Closing reverses the opening order: the server stops tracking first, then the
        // Attachment's parts are disposed and its handlers unhooked.
        documents.DocumentClosed += document =>
        {
            servers.Untrack(document);
            Detach(document);
        };
        // Untrack followed by Track re-registers the document with whichever server now fits its
        // language.
        documents.DocumentLanguageChanged += document =>
        {
            // Language chosen later → the server may exist now.
            servers.Untrack(document);
            servers.Track(document);
        };
        documents.DocumentSaved += servers.NotifySaved;

        // Keep the per-document semantic colouring fresh with the server's tokens.
        servers.DocumentTracked += document =>
        {
            // A newly tracked document refreshes its structure, semantic tokens and inlay hints
            // with zero delay, so the first server data shows at once.
            if (_attached.TryGetValue(document, out var attachment))
            {
                attachment.Structure.RefreshSoon(TimeSpan.Zero);
                attachment.Semantic.RefreshSoon(TimeSpan.Zero);
                attachment.Hints.RefreshSoon(TimeSpan.Zero);
            }
        };
        servers.InlayHintsStale += document =>
        {
            if (_attached.TryGetValue(document, out var attachment))
                attachment.Hints.RefreshSoon(TimeSpan.Zero);
        };
        servers.SemanticTokensStale += document =>
        {
            if (_attached.TryGetValue(document, out var attachment))
            {
                attachment.Semantic.RefreshSoon(TimeSpan.Zero);
                // Markers ride semantic tokens as a trigger too: a server that types
                // method overrides sends semantic tokens, no refresh request.
                attachment.Markers.RefreshSoon(TimeSpan.FromSeconds(1));
            }
        };
        // The manager calls back into ApplyWorkspaceEditAsync for edits the server requests, so
        // those edits take the same path as rename and quick actions.
        servers.EditApplier = ApplyWorkspaceEditAsync;
        // Diagnostics arrive keyed by path. Only attachments whose document path matches under
        // DocumentService.PathComparison repaint, and a document without a file path never
        // matches.
        servers.DiagnosticsChanged += path =>
        {
            foreach (var (document, attachment) in _attached)
                if (document.FilePath is { } filePath
                    && string.Equals(filePath, path, DocumentService.PathComparison))
                    attachment.Renderer.Refresh();
        };

    }

    /// <summary>While debugging, hovers can inspect the running frame.</summary>
    public Func<EditorDocument, int, CancellationToken, Task<string?>>? DebugHover { get; set; }

    /// <summary>
    /// Completion popup, with the items of the language server and of the completion providers.
    /// Triggered by a trigger character or on request.
    /// </summary>
    public async Task ShowCompletionAsync(EditorDocument document, string? triggerCharacter = null)
    {
        // Cancelling the earlier source makes an older completion request drop its result at the
        // check below, even if its server call has already returned.
        _completionCancellation?.Cancel();
        var cancellation = _completionCancellation = new CancellationTokenSource();
        var editor = document.Editor;
        // requestedAt records the caret offset at the time of the request. The answer is shown
        // only if the caret has not moved back before that point.
        var requestedAt = editor.CaretOffset;

        // Provider items are appended after the server's items in the same list.
        var items = await _servers.CompletionAsync(document, requestedAt, triggerCharacter, cancellation.Token);
        items.AddRange(await ProviderCompletionAsync(document, requestedAt, triggerCharacter, cancellation.Token));
        // For instance, a request at offset 40 that returns after the user backspaced to 38 is
        // dropped. A request where the user typed on to 42 still shows, and the two typed
        // characters become part of the prefix.
        if (cancellation.IsCancellationRequested || items.Count == 0
            || !ReferenceEquals(_documents.Active, document) || editor.CaretOffset < requestedAt)
            return;
        _completionWindow?.Close();

        var text = editor.Document;
        var wordStart = WordStart(text, editor.CaretOffset);
        // StartOffset is the start of the identifier before the caret, so committing an item
        // replaces what was already typed. CloseWhenCaretAtBeginning is set only for explicit
        // requests. After a trigger character such as '.', the caret sits at the word start itself
        // and the popup is kept open there.
        var window = new CompletionWindow(editor.TextArea) { StartOffset = wordStart, CloseWhenCaretAtBeginning = triggerCharacter is null, Width = 420 };
        var data = window.CompletionList.CompletionData;
        foreach (var item in items)
            data.Add(new CompletionItemData(item, text)
            {
                IsResolved = item.Raw.ValueKind == JsonValueKind.Undefined
            });
        // Each selection change starts a resolve without awaiting it. ResolveSelectedAsync cancels
        // the one started before it.
        window.CompletionList.SelectionChanged += (_, _) => _ = ResolveSelectedAsync(document, window);
        window.Closed += (_, _) =>
        {
            // Closing cancels any pending resolve. The shared field is cleared only if no newer
            // window has replaced this one.
            _resolveCancellation?.Cancel();
            if (ReferenceEquals(_completionWindow, window)) _completionWindow = null;
        };
        _completionWindow = window;
        window.Show();
        // The text typed between the word start and the caret preselects a matching item. For
        // example, requesting completion after 'Wri' selects an item that starts with 'Wri'.
        var prefix = text.GetText(wordStart, editor.CaretOffset - wordStart);
        if (prefix.Length > 0) window.CompletionList.SelectItem(prefix);
    }

    private async Task<List<LspCompletionItem>> ProviderCompletionAsync(EditorDocument document, int offset, string? triggerCharacter, CancellationToken cancellationToken)
    {
        // Providers are looked up by the document's language id, which is null for a document with
        // no language.
        var providers = _completionProviders.For(document.Language?.Id);
        if (providers.Count == 0) return [];
        var request = new CompletionRequest(document, document.Editor.Document.Text, offset, triggerCharacter);
        var items = new List<LspCompletionItem>();
        // With a trigger character, only providers that declare that character are asked. An
        // explicit request (null) asks every provider.
        foreach (var provider in providers.Where(p => triggerCharacter is null || p.TriggerCharacters.Contains(triggerCharacter)))
            try
            {
                // Each provider item is mapped to an LspCompletionItem. InsertText and FilterText
                // fall back to the label, and the kind enum is cast to its integer value.
                foreach (var item in await provider.GetCompletionsAsync(request, cancellationToken)) items.Add(new(item.Label, (int)item.Kind, item.Detail, item.InsertText ?? item.Label, item.FilterText ?? item.Label, item.Label, null, item.Documentation, default));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Log.Write($"A completion provider for {document.Language?.Id} failed: {exception}");
            }
        return items;
    }

    /// <summary>
    /// Completion is on when a server tracks the document or at least one provider covers its
    /// language. OnTextEntered checks this before anything else.
    /// </summary>
    private bool HasCompletion(EditorDocument document) => _servers.IsTracked(document) || _completionProviders.For(document.Language?.Id).Count > 0;

    /// <summary>
    /// The trigger characters are the server's followed by every provider's, duplicates included.
    /// </summary>
    private IEnumerable<string> CompletionTriggers(EditorDocument document) => _servers.CompletionTriggers(document).Concat(_completionProviders.For(document.Language?.Id).SelectMany(p => p.TriggerCharacters));

    private async Task ResolveSelectedAsync(EditorDocument document, CompletionWindow window)
    {
        // The previous resolve is cancelled first, even when the new selection needs no resolving.
        _resolveCancellation?.Cancel();
        var list = window.CompletionList;
        if (list.SelectedItem is not CompletionItemData data || data.IsResolved) return;
        var cancellation = _resolveCancellation = new CancellationTokenSource();
        LspCompletionItem resolved;
        try
        {
            // Coalesces some fast arrow presses without a timer.
            await Task.Delay(100, cancellation.Token);
            resolved = await _servers.ResolveCompletionAsync(document, data.Item, cancellation.Token);
        }
        catch (OperationCanceledException) { return; }

        // Only a change in Detail or Documentation calls for a repaint. The item is stored as
        // resolved either way, so it is not requested again.
        bool changedContent = resolved.Detail != data.Item.Detail || resolved.Documentation != data.Item.Documentation;
        data.Item = resolved;
        data.IsResolved = true;
        // No repaint happens if the window was replaced or closed, or if the selection moved on
        // while the resolve ran.
        if (!changedContent || cancellation.IsCancellationRequested
            || !ReferenceEquals(_completionWindow, window) || !ReferenceEquals(list.SelectedItem, data))
            return;

        // Avalonia has no single-item invalidation hook, so reselect the item to repaint.
        list.SelectedItem = null;
        list.SelectedItem = data;
    }

    public async Task GoToDefinitionAsync(EditorDocument document)
    {
        // With no tracked server there is nothing to ask, so a status message is shown instead.
        if (!_servers.IsTracked(document))
        {
            _shell.SetStatus("Go to Definition needs a language server for this file.");
            return;
        }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var (location, virtualDocument) = await _servers.DefinitionAsync(
                document, document.Editor.CaretOffset, timeout.Token);
            // A virtual document has no file on disk. It opens read-only under its URI, and the
            // current document's path is passed along with it.
            if (virtualDocument is not null)
            {
                // A reference that lives inside a .NET assembly — decompiled source, the definition.
                _documents.OpenReadOnly(virtualDocument.Uri, virtualDocument.Title, virtualDocument.Text, document.FilePath)
                    .GoTo(virtualDocument.Range.Start.Line + 1, virtualDocument.Range.Start.Character + 1);
                return;
            }
            if (location is null)
            {
                _shell.SetStatus("No definition found.");
                return;
            }
            // When OpenAsync yields no EditorDocument, the caret is not moved.
            if (await _documents.OpenAsync(location.Path) is EditorDocument found)
                found.GoTo(location.Range.Start.Line + 1, location.Range.Start.Character + 1);
    }

    /// <summary>Find All References → the IDE fills the Find in Files panel with the answer.</summary>
    public event Action<string, IReadOnlyList<LspLocation>>? ReferencesFound;

    public async Task FindReferencesAsync(EditorDocument document)
    {
        var offset = document.Editor.CaretOffset;
        // The word under the caret is used only for the status messages and the ReferencesFound
        // label. The server locates references from the offset alone.
        var symbol = WordAt(document.Editor.Document, offset);
        _shell.SetStatus($"Finding references to '{symbol}'…");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var locations = await _servers.ReferencesAsync(document, offset, timeout.Token);
        // A null list is taken to mean there is no language server. An empty list is a real answer
        // and is still passed to ReferencesFound, with a count of 0.
        if (locations is null)
        {
            _shell.SetStatus("Find All References needs a language server for this file.");
            return;
        }
        ReferencesFound?.Invoke(symbol, locations);
        _shell.SetStatus($"{locations.Count} reference(s) to '{symbol}'");
    }

    /// <summary>
    /// The symbol under the caret in its call or type hierarchy, in the tool window the IDE owns.
    /// <see cref="HierarchyFound"/> fires with the root entries to fill it with.
    /// </summary>
    public event Action<IHierarchySource, IReadOnlyList<LspHierarchyItem>, bool>? HierarchyFound;

    public async Task ShowHierarchyAsync(EditorDocument document, bool typeHierarchy)
    {
        var what = typeHierarchy ? "Type Hierarchy" : "Call Hierarchy";
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        (IHierarchySource Source, List<LspHierarchyItem> Roots)? prepared;
        try
        {
            // Only the prepare call is guarded. Its cancellation by the 30-second timeout is
            // reported as the server not answering in time.
            prepared = await _servers.PrepareHierarchyAsync(document, document.Editor.CaretOffset, typeHierarchy, timeout.Token);
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus("The language server didn't answer in time.");
            return;
        }
        // A null result is reported differently depending on whether a server tracks the document;
        // a tracked document means its server lacks this hierarchy.
        if (prepared is not var (source, roots))
        {
            _shell.SetStatus(_servers.IsTracked(document)
                ? $"{what} isn't available for this file's language server."
                : $"{what} needs a language server for this file.");
            return;
        }
        // An empty root list means the caret isn't on a symbol of the right kind.
        if (roots.Count == 0)
        {
            _shell.SetStatus(typeHierarchy
                ? "Put the caret on a class, interface or other type."
                : "Put the caret on a method or function.");
            return;
        }
        HierarchyFound?.Invoke(source, roots, typeHierarchy);
    }

    /// <summary>Open where a hierarchy entry lives — or, for one inside an assembly, its decompiled source.</summary>
    public async Task GoToHierarchyItemAsync(IHierarchySource source, LspHierarchyItem item, LspRange range)
    {
        // An entry with a file path opens that file. Otherwise the hierarchy source is asked for a
        // virtual document to show read-only.
        if (item.Path is { } path)
        {
            if (await _documents.OpenAsync(path) is EditorDocument document)
                document.GoTo(range.Start.Line + 1, range.Start.Character + 1);
            return;
        }
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var target = await source.VirtualDocumentAsync(item, timeout.Token);
        if (target is null)
        {
            _shell.SetStatus($"'{item.Name}' has no source to show.");
            return;
        }
        // The active document's path goes along with the read-only document, in the same way
        // GoToDefinitionAsync passes the current document's path.
        _documents.OpenReadOnly(target.Uri, target.Title, target.Text, _documents.Active?.FilePath)
            .GoTo(range.Start.Line + 1, range.Start.Character + 1);
    }

    /// <summary>Open the place an inheritance marker points at — declared in its file, or an assembly.</summary>
    private async Task GoToInheritanceTargetAsync(InheritanceTarget target)
    {
        // A target that has both a hierarchy source and an item goes through
        // GoToHierarchyItemAsync, which can also open a virtual document. Otherwise only a file
        // path can be used, and a target with neither does nothing.
        if (target is { Source: { } source, Item: { } item })
            await GoToHierarchyItemAsync(source, item, target.Range);
        else if (target.Path is { } path && await _documents.OpenAsync(path) is EditorDocument document)
            document.GoTo(target.Range.Start.Line + 1, target.Range.Start.Character + 1);
    }

    public async Task RenameAsync(EditorDocument document)
    {
        var offset = document.Editor.CaretOffset;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // PrepareRenameAsync reports whether the symbol can be renamed and may offer a
        // placeholder. The placeholder becomes the prompt's default instead of the word at the
        // caret.
        var (supported, placeholder) = await _servers.PrepareRenameAsync(document, offset, timeout.Token);
        if (!supported)
        {
            _shell.SetStatus(_servers.IsTracked(document)
                ? "This element can't be renamed."
                : "Rename needs a language server for this file.");
            return;
        }
        var oldName = placeholder ?? WordAt(document.Editor.Document, offset);
        // The answer is trimmed. A cancelled prompt (null), blank input or an unchanged name stops
        // here without asking the server.
        var newName = (await _shell.PromptAsync("Rename", $"Rename '{oldName}' to:", oldName))?.Trim();
        if (string.IsNullOrEmpty(newName) || newName == oldName) return;
        // A fresh 30-second timeout starts for the rename itself, so time spent in the prompt
        // doesn't count against it.
        using var renaming = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var edit = await _servers.RenameAsync(document, offset, newName, renaming.Token);
        if (edit is null || edit.EditCount == 0)
        {
            _shell.SetStatus($"Nothing to rename for '{oldName}'.");
            return;
        }

        // The edit can touch files that aren't open. Those are opened in the background and
        // edited, but nothing is written to disk.
        if (!await ApplyWorkspaceEditAsync(edit))
        {
            _shell.SetStatus($"Couldn't rename '{oldName}': a file couldn't be opened.");
            return;
        }
        // The file count covers only the paths in Changes; file operations in the edit are not
        // counted.
        var files = edit.Changes.Count;
        _shell.SetStatus($"Renamed '{oldName}' to '{newName}': {edit.EditCount} change(s) in {files} file(s), not saved yet (Save All keeps them).");
    }

    /// <summary>Ctrl+. — list the server's quick fixes for the caret, or its refactorings for a selection, and apply the one picked.</summary>
    public async Task QuickActionsAsync(EditorDocument document)
    {
        var editor = document.Editor;
        // With a selection, the range covers the selection. With none, start and end are both the
        // caret, giving an empty range.
        var start = editor.SelectionLength > 0 ? editor.SelectionStart : editor.CaretOffset;
        var end = editor.SelectionLength > 0 ? editor.SelectionStart + editor.SelectionLength : start;
        _shell.SetStatus("Looking for quick actions…");

        List<LspCodeAction>? actions;
        // The listing timeout is scoped to this block, so it ends before the user starts choosing.
        // The apply step gets its own 60 seconds.
        using (var listing = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            try
            {
                actions = await _servers.CodeActionsAsync(document, start, end, listing.Token);
            }
            catch (OperationCanceledException)
            {
                _shell.SetStatus("The language server didn't list quick actions in time.");
                return;
            }
        if (actions is null)
        {
            _shell.SetStatus("Quick actions need a language server for this file.");
            return;
        }
        if (actions.Count == 0)
        {
            _shell.SetStatus("No quick actions here.");
            return;
        }
        // The status is reset before the picker opens, so it doesn't keep saying the search is
        // running.
        _shell.SetStatus("Ready");

        var chosen = await ChooseCodeActionAsync(actions, "Quick actions and refactorings");
        if (chosen is null) return;

        // Only the chosen entry is resolved — its edit is computed by the server, and it can be slow.
        using var applying = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        LspCodeAction action;
        try
        {
            // Resolving fills in the Edit or Command that the listed entry may not carry yet.
            action = await _servers.ResolveCodeActionAsync(document, chosen, applying.Token);
            if (action.Edit is null && action.Command is null)
            {
                _shell.SetStatus($"'{action.Title}' has nothing to change.");
                return;
            }
            // The edit first, the command after it — a server that both edits and executes on
            // the same entry expects that order.
            if (action.Edit is { } edit && edit.EditCount > 0 && !await ApplyWorkspaceEditAsync(edit))
            {
                _shell.SetStatus($"Couldn't apply '{action.Title}': a file couldn't be opened, created or moved.");
                return;
            }
            if (action.Command is { } command)
                await _servers.ExecuteCommandAsync(document, command, applying.Token);
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus($"The language server didn't finish '{chosen.Title}' in time.");
            return;
        }
        // Counts the paths edited in Changes together with each file operation's destination
        // (NewPath for a rename, Path otherwise), with duplicates merged by Union. For example,
        // renaming A to B plus text edits in B counts as one file.
        var filesChanged = action.Edit is { } appliedEdit
            ? appliedEdit.Changes.Keys.Union(appliedEdit.Operations.Select(o => o.NewPath ?? o.Path)).Count()
            : 0;
        // A change to more than one file gets the longer message, which reminds the user that
        // nothing was saved.
        _shell.SetStatus(filesChanged > 1
            ? $"Applied '{action.Title}': {filesChanged} files changed, not saved yet (Save All keeps them)."
            : $"Applied '{action.Title}'.");
    }

    /// <summary>Ask the shell's picker to choose between the entries, recursing into any that have a submenu. Null means the user cancelled at some level.</summary>
    private async Task<LspCodeAction?> ChooseCodeActionAsync(IReadOnlyList<LspCodeAction> actions, string placeholder)
    {
        // The original index is the last sort key, so entries equal in preference and kind keep
        // the server's order. Preference is sorted before kind, so a preferred refactoring ranks
        // above a quick fix that isn't preferred.
        var ordered = actions
            .Select((action, index) => (action, index))
            // Preferred entries lead, then fixes, refactorings and source actions.
            .OrderBy(a => a.action.IsPreferred ? 0 : 1)
            .ThenBy(a => KindRank(a.action.Kind))
            .ThenBy(a => a.index)
            .Select(a => a.action)
            // Two entries can carry the same title — the server listed both — and neither
            // is more real than the other; the first of them is shown.
            .DistinctBy(a => a.Title)
            .ToList();
        // Entries with children get a '›' marker, which shows that choosing them opens another
        // list.
        var items = ordered.Select(a => new ChoiceItem(a.Title, KindLabel(a.Kind),
            a.Children.Count > 0 ? "›" : null)).ToList();
        var index = await _shell.ChooseAsync(placeholder, items);
        // A null index means the picker was dismissed. The index refers to the sorted,
        // deduplicated list, not to the actions argument.
        if (index is not int i) return null;
        var action = ordered[i];
        // Choosing an entry with children opens a nested picker titled with that entry. Cancelling
        // there also returns null to the caller.
        return action.Children.Count > 0 ? await ChooseCodeActionAsync(action.Children, action.Title) : action;
    }

    /// <summary>
    /// Ranks quick fixes 0, refactorings 1 and source actions 2. Any other kind, or no kind at all,
    /// ranks 3. The prefix checks also cover sub-kinds, so 'refactor.extract' ranks 1.
    /// </summary>
    private static int KindRank(string? kind) => kind switch
    {
        "quickfix" => 0,
        { } q when q.StartsWith("quickfix.", StringComparison.Ordinal) => 0,
        _ when kind is not null && kind.StartsWith("refactor", StringComparison.Ordinal) => 1,
        _ when kind is not null && kind.StartsWith("source", StringComparison.Ordinal) => 2,
        _ => 3
    };

    /// <summary>
    /// Gives the label shown beside each entry. Exact kinds are matched before the prefix rules, so
    /// 'refactor.extract' reads 'Extract' while 'refactor.move' falls back to 'Refactor'. An
    /// unknown or missing kind gets no label.
    /// </summary>
    private static string? KindLabel(string? kind) => kind switch
    {
        "quickfix" => "Fix",
        { } q when q.StartsWith("quickfix", StringComparison.Ordinal) => "Fix",
        "refactor.extract" => "Extract",
        "refactor.inline" => "Inline",
        "refactor.rewrite" => "Rewrite",
        _ when kind is not null && kind.StartsWith("refactor", StringComparison.Ordinal) => "Refactor",
        "source.organizeImports" => "Organize",
        _ when kind is not null && kind.StartsWith("source", StringComparison.Ordinal) => "Source",
        _ => null
    };

    public async Task FormatDocumentAsync(EditorDocument document)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var options = document.Editor.Options;
        // The editor's own indentation size and tabs-versus-spaces setting are sent as the
        // formatting options.
        var edits = await _servers.FormatAsync(document, options.IndentationSize,
            options.ConvertTabsToSpaces, timeout.Token);
        // Null means no server able to format this language. An empty list means the server found
        // nothing to change.
        if (edits is null)
        {
            _shell.SetStatus("Format Document needs a language server that formats this language.");
            return;
        }
        if (edits.Count == 0)
        {
            _shell.SetStatus("The document is already formatted.");
            return;
        }
        // The edits are applied directly to this editor's text and not through
        // ApplyWorkspaceEditAsync, since all of them target this one document.
        Lsp.ApplyEdits(document.Editor.Document, edits);
        _shell.SetStatus($"Formatted ({edits.Count} change(s)).");
    }

    /// <summary>The document's semantic highlighter, if it is attached.</summary>
    public SemanticHighlighter? SemanticFor(EditorDocument? document)
        => document is not null && _attached.TryGetValue(document, out var attachment) ? attachment.Semantic : null;

    /// <summary>
    /// Like SemanticFor, these accessors return null for a null or unattached document, so callers
    /// don't need to know whether a document was attached.
    /// </summary>
    public InlayHints? HintsFor(EditorDocument? document)
        => document is not null && _attached.TryGetValue(document, out var attachment) ? attachment.Hints : null;

    public InheritanceMarkers? MarkersFor(EditorDocument? document)
        => document is not null && _attached.TryGetValue(document, out var attachment) ? attachment.Markers : null;

    public DocumentStructure? StructureFor(EditorDocument? document)
        => document is not null && _attached.TryGetValue(document, out var attachment) ? attachment.Structure : null;

    /// <summary>Ctrl+M,Ctrl+M: fold the region the caret sits on — the member's body, block, comment — or unfold it.</summary>
    public static void ToggleOutlining(EditorDocument document)
    {
        // A document without a folding manager is left as it is.
        if (document.Folding is null) return;
        var text = document.Editor.Document;
        var offset = document.Editor.CaretOffset;
        // start is the caret's line. Each fold's first line is compared against it by reference.
        var start = text.GetLineByOffset(offset);
        // A fold that starts on the caret's own line wins.
        var ownLine = document.Folding.AllFoldings
            .Where(f => text.GetLineByOffset(f.StartOffset) == start)
            .OrderBy(f => f.StartOffset)
            .FirstOrDefault();
        // Otherwise the innermost region containing the caret, so only it toggles
        // instead of its whole enclosure.
        ownLine ??= document.Folding.GetFoldingsContaining(offset)
            .OrderByDescending(f => f.StartOffset)
            .FirstOrDefault();
        if (ownLine is not null) ownLine.IsFolded = !ownLine.IsFolded;
    }

    /// <summary>Ctrl+M,Ctrl+J — unfold every region.</summary>
    public static void ExpandAllOutlining(EditorDocument document)
    {
        // A document with no folding manager has nothing to unfold.
        foreach (var folding in document.Folding?.AllFoldings ?? [])
            folding.IsFolded = false;
    }

    /// <summary>
    /// Ctrl+M,Ctrl+O — the folds of the members fold, the rest unfolds, leaving a file showing
    /// little but its types and members. The members come from the structure's symbols;
    /// without symbols (no server, or one without the capability) the innermost folds fold.
    /// </summary>
    public void CollapseToDefinitions(EditorDocument document)
    {
        if (document.Folding is null) return;
        var text = document.Editor.Document;
        // The folds are copied once, because the fallback below scans every fold for each fold.
        var folds = document.Folding.AllFoldings.ToList();

        // Folds are matched to members by their first line.
        var memberLines = new HashSet<int>();
        // Walks the symbol tree. A member is not searched any further, so functions nested inside
        // a method add no lines.
        void Collect(IEnumerable<LspDocumentSymbol> symbols)
        {
            foreach (var symbol in symbols)
                // Methods, properties, constructors, functions, events and operators fold;
                // any other symbol is searched for members inside it.
                switch (symbol.Kind)
                {
                    case 6 or 7 or 9 or 12 or 24 or 25:
                        // Symbol lines are zero-based while DocumentLine.LineNumber is one-based,
                        // hence the +1.
                        memberLines.Add(symbol.Range.Start.Line + 1);
                        break;
                    default:
                        Collect(symbol.Children);
                        break;
                }
        }

        Collect(StructureFor(document)?.Symbols ?? []);

        foreach (var section in folds)
            section.IsFolded = memberLines.Count > 0
                ? memberLines.Contains(text.GetLineByOffset(section.StartOffset).LineNumber)
                // No symbols: fold every region that doesn't enclose another.
                : !folds.Any(other => other != section
                    && other.StartOffset >= section.StartOffset
                    && other.EndOffset <= section.EndOffset);
    }

    /// <summary>Ctrl+Shift+Space — parameter info for the call at the caret; closes when the caret leaves the parameter list.</summary>
    public Task ShowParameterInfoAsync(EditorDocument document)
        => _attached.TryGetValue(document, out var attachment) ? attachment.UpdateSignatureHelpAsync(explicitRequest: true) : Task.CompletedTask;

    /// <summary>
    /// Applies a workspace edit across files: file operations first (a create the text edits are
    /// about to fill, or a rename they refer to), then its text edits — into the open editors, or
    /// into editors opened in the background for files that aren't open. Nothing is saved.
    /// False when a file couldn't be opened or an operation failed.
    /// The editor calls this through <see cref="LanguageServerManager.EditApplier"/> too, for a
    /// server's edit request.
    /// </summary>
    public async Task<bool> ApplyWorkspaceEditAsync(LspWorkspaceEdit edit)
    {
        // File operations run in order, and the first failure stops the edit before any text is
        // changed. Operations already done are not undone.
        foreach (var operation in edit.Operations)
            if (!await ApplyFileOperationAsync(operation)) return false;

        // Every target document is opened first, and edits are applied only once all of them are
        // open. A file that fails to open therefore leaves every document's text unchanged.
        var targets = new List<(EditorDocument Document, IReadOnlyList<LspTextEdit> Edits)>();
        foreach (var (path, edits) in edit.Changes)
        {
            // An editor that is already open is reused, so the edits land on its current, possibly
            // unsaved, text. Otherwise the file is opened in the background.
            var opened = _documents.FindByPath(path) ?? await _documents.OpenInBackgroundAsync(path);
            if (opened is null) return false;
            targets.Add((opened, edits));
        }
        foreach (var (document, edits) in targets)
            Lsp.ApplyEdits(document.Editor.Document, edits);
        return true;
    }

    /// <summary>A server's intent to create / rename / delete a file; failures surface in the log.</summary>
    private async Task<bool> ApplyFileOperationAsync(LspFileOperation operation)
    {
        try
        {
            switch (operation.Kind)
            {
                case LspFileOperationKind.Create:
                    // An existing file without Overwrite counts as success only when
                    // IgnoreIfExists is set.
                    if (File.Exists(operation.Path) && !operation.Overwrite) return operation.IgnoreIfExists;
                    // Missing parent folders are created first. The new file starts empty, ready
                    // for the text edits that follow.
                    Directory.CreateDirectory(Path.GetDirectoryName(operation.Path)!);
                    await File.WriteAllTextAsync(operation.Path, "");
                    return true;
                case LspFileOperationKind.Rename:
                    var to = operation.NewPath!;
                    // The destination is checked both as a file and as a folder. File.Move is
                    // reached with overwrite: true only when nothing is there or Overwrite allows
                    // replacing it.
                    if ((File.Exists(to) || Directory.Exists(to)) && !operation.Overwrite) return operation.IgnoreIfExists;
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    if (Directory.Exists(operation.Path)) Directory.Move(operation.Path, to);
                    else File.Move(operation.Path, to, overwrite: true);
                    // DocumentService is told about the rename, so documents open under the old
                    // path can follow it.
                    _documents.OnPathRenamed(operation.Path, to);
                    return true;
                default: // Delete
                    if (!File.Exists(operation.Path) && !Directory.Exists(operation.Path)) return operation.IgnoreIfExists;
                    // An open editor is closed with the file, asking about anything unsaved first.
                    var prefix = operation.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    // The matches are copied with ToList before closing starts, since closing
                    // changes the open set. If the user cancels any close, the operation fails and
                    // nothing is sent to Trash.Send.
                    foreach (var open in _documents.Open
                                             .Where(d => d.FilePath is { } p
                                                && (string.Equals(p, operation.Path, DocumentService.PathComparison)
                                                    || p.StartsWith(prefix, DocumentService.PathComparison)))
                                             .ToList())
                        if (!await _documents.CloseAsync(open)) return false;
                    // The path is handed to Trash.Send only after no editor holds it open.
                    Trash.Send(operation.Path);
                    return true;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            Log.Write($"Workspace edit: couldn't {operation.Kind.ToString().ToLowerInvariant()} {operation.Path}: {exception.Message}");
            return false;
        }
    }

    /// <summary>Identifier-ish text around the offset, for the confirmation prompt.</summary>
    private static string WordAt(TextDocument text, int offset)
    {
        // Extends the identifier run in both directions from the offset. For 'foo.barBaz' with the
        // caret between 'bar' and 'Baz', it returns 'barBaz'.
        var start = WordStart(text, offset);
        var end = offset;
        while (end < text.TextLength && IsIdentifierChar(text.GetCharAt(end)))
            end++;
        return text.GetText(start, end - start);
    }

    private void Attach(EditorDocument document)
    {
        // Builds the per-document parts and hooks the editor events. Detach undoes each of these
        // steps.
        var attachment = new Attachment(document, this);
        // The entry is stored before the events are hooked, so server events can already find it.
        _attached[document] = attachment;
        document.SetBreadcrumbs(attachment.Breadcrumbs);
        document.Editor.TextArea.TextView.BackgroundRenderers.Add(attachment.Renderer);
        document.Editor.TextArea.TextEntered += attachment.OnTextEntered;
        document.Editor.PointerHover += attachment.OnPointerHover;
        document.Editor.PointerHoverStopped += attachment.OnPointerHoverStopped;
    }

    private void Detach(EditorDocument document)
    {
        // Remove with out both takes the entry out and returns it. A document that was never
        // attached returns early.
        if (!_attached.Remove(document, out var attachment)) return;
        // Signature help closes and the breadcrumbs detach before the Structure they use is
        // disposed.
        attachment.CloseSignatureHelp();
        attachment.Breadcrumbs.Detach();
        document.SetBreadcrumbs(null);
        attachment.Structure.Dispose();
        attachment.Semantic.Dispose();
        attachment.Hints.Dispose();
        attachment.Markers.Dispose();
        document.Editor.TextArea.TextView.BackgroundRenderers.Remove(attachment.Renderer);
        document.Editor.TextArea.TextEntered -= attachment.OnTextEntered;
        document.Editor.PointerHover -= attachment.OnPointerHover;
        document.Editor.PointerHoverStopped -= attachment.OnPointerHoverStopped;
    }

    /// <summary>
    /// Letters, digits and underscore count as identifier characters. char.IsLetterOrDigit accepts
    /// any Unicode letter or digit.
    /// </summary>
    private static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Walks left while the preceding character belongs to an identifier. At offset 0, or right
    /// after a non-identifier character such as '.', it returns the offset unchanged.
    /// </summary>
    private static int WordStart(TextDocument text, int offset)
    {
        var start = offset;
        while (start > 0 && IsIdentifierChar(text.GetCharAt(start - 1)))
            start--;
        return start;
    }

    /// <summary>
    /// Holds one document's state. It owns the diagnostic renderer, the structure, semantic, hint
    /// and marker helpers and the breadcrumb bar, and it handles typing, hover and signature help
    /// for that one editor. Shared services are reached through _owner.
    /// </summary>
    private sealed class Attachment
    {
        private readonly EditorDocument _document;
        private readonly CodeIntelligence _owner;
        private CancellationTokenSource? _hoverCancellation;
        private CancellationTokenSource? _signatureCancellation;
        /// <summary>
        /// One SignatureProvider per document is reused across updates, so an open insight window
        /// shows new help without being recreated.
        /// </summary>
        private readonly SignatureProvider _signature = new();
        private OverloadInsightWindow? _insight;

        public Attachment(EditorDocument document, CodeIntelligence owner)
        {
            _document = document;
            _owner = owner;
            // The delegate reads the document's FilePath each time diagnostics are fetched, so a
            // path change after attaching is still followed.
            Renderer = new DiagnosticRenderer(document.Editor, () => owner._servers.DiagnosticsFor(document.FilePath));
            Structure = new DocumentStructure(document, owner._servers);
            Semantic = new SemanticHighlighter(document, owner._servers, owner._highlighting, () => owner._settings().SemanticHighlighting);
            Hints = new InlayHints(document, owner._servers, () => owner._settings().InlayHints);
            // The markers share this Attachment's Structure and open their targets through the
            // owner's GoToInheritanceTargetAsync.
            Markers = new InheritanceMarkers(document, owner._servers, Structure,
                () => owner._settings().InheritanceMarkers, owner.GoToInheritanceTargetAsync);
            Breadcrumbs = new BreadcrumbBar(document, Structure);
        }

        public DiagnosticRenderer Renderer { get; }
        public DocumentStructure Structure { get; }
        public SemanticHighlighter Semantic { get; }
        public InlayHints Hints { get; }
        public InheritanceMarkers Markers { get; }
        public BreadcrumbBar Breadcrumbs { get; }

        public void OnTextEntered(object? sender, Avalonia.Input.TextInputEventArgs e)
        {
            var typed = e.Text;
            // Only single-character input counts, and nothing happens for a document that has no
            // completion source.
            if (typed is not { Length: 1 } || !_owner.HasCompletion(_document)) return;

            // Signature help refreshes on the server's trigger characters. It also refreshes on
            // ')' while its window is open, so finishing a call updates the window or closes it.
            if (_owner._servers.SignatureHelpTriggers(_document).Contains(typed) || _insight is not null && typed == ")")
                _ = UpdateSignatureHelpAsync(false);

            // A completion trigger character closes any open list and starts a new request tied to
            // that character.
            if (_owner.CompletionTriggers(_document).Contains(typed))
            {
                _owner._completionWindow?.Close();
                _ = _owner.ShowCompletionAsync(_document, triggerCharacter: typed);
                return;
            }

            // Completion ignores the keystroke if some popup is already shown.
            if (_owner._completionWindow is not null) return;
            var text = _document.Editor.Document;
            // The list opens only on the first character of an identifier: a letter or underscore
            // whose preceding character (caret - 2, since the caret is already past the typed one)
            // is not an identifier character. Typing 'x' after a space opens the list, the second
            // letter of 'xy' doesn't, and a digit never does.
            var caret = _document.Editor.CaretOffset;
            // Starting an identifier pops the list up as well.
            if (IsIdentifierChar(typed[0]) && !char.IsDigit(typed[0]) && (caret < 2 || !IsIdentifierChar(text.GetCharAt(caret - 2))))
                _ = _owner.ShowCompletionAsync(_document);
        }

        /// <summary>
        /// Signature help, on request or after a trigger character. The window closes when the
        /// server has none for the caret.
        /// </summary>
        public async Task UpdateSignatureHelpAsync(bool explicitRequest)
        {
            // Each update cancels the previous one. The token is checked again after the await,
            // because a call can return without throwing.
            _signatureCancellation?.Cancel();
            var cancellation = _signatureCancellation = new CancellationTokenSource();

            LspSignatureHelp? help;
            try
            {
                help = await _owner._servers.SignatureHelpAsync(_document, _document.Editor.CaretOffset, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (cancellation.IsCancellationRequested) return;
            if (help is null)
            {
                _insight?.Close();
                if (explicitRequest) _owner._shell.SetStatus("No parameter information here.");
                return;
            }
            _signature.Update(help);
            if (_insight is not null) return; // the open window shows the updated provider

            // CloseAutomatically lets the window close itself when the caret leaves the call. The
            // Closed handler clears _insight only if this window is still the current one.
            var window = new OverloadInsightWindow(_document.Editor.TextArea) { Provider = _signature, CloseAutomatically = true };
            window.Closed += (_, _) =>
            {
                if (ReferenceEquals(_insight, window)) _insight = null;
            };
            _insight = window;
            window.Show();
        }

        public void CloseSignatureHelp() => _insight?.Close();

        /// <summary>
        /// This is async void because it is an event handler. Cancellation by a newer hover is
        /// caught below.
        /// </summary>
        public async void OnPointerHover(object? sender, Avalonia.Input.PointerEventArgs e)
        {
            var editor = _document.Editor;
            // A pointer outside any text position returns before the previous hover is cancelled.
            var position = editor.GetPositionFromPoint(e.GetPosition(editor));
            if (position is not { } actual) return;
            var offset = editor.Document.GetOffset(actual.Location);
            _hoverCancellation?.Cancel();
            var cancellation = _hoverCancellation = new CancellationTokenSource();

            // Diagnostics are read from the renderer immediately; the hover text is fetched
            // afterwards.
            var diagnostics = Renderer.DiagnosticsAt(offset);
            string? hover = null;
            try
            {
                // While DebugHover is set it is asked first, and the server's hover is used only
                // when it returns null.
                if (_owner.DebugHover is { } inspect)
                    hover = await inspect(_document, offset, cancellation.Token);
                hover ??= await _owner._servers.HoverAsync(_document, offset, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // The tooltip appears when there is at least one diagnostic or a hover text, and only
            // if no newer hover replaced this one.
            if (cancellation.IsCancellationRequested || diagnostics.Count == 0 && hover is null) return;

            editor.SetValue(ToolTip.TipProperty, new ToolTip { Content = CreateTooltip(diagnostics, hover), MaxWidth = 720 });
            editor.SetValue(ToolTip.IsOpenProperty, true);
        }

        public void OnPointerHoverStopped(object? sender, Avalonia.Input.PointerEventArgs e)
        {
            // Stopping the hover cancels any pending request, so a late answer can't reopen the
            // tooltip, and then clears it.
            _hoverCancellation?.Cancel();
            _document.Editor.SetValue(ToolTip.IsOpenProperty, false);
            _document.Editor.SetValue(ToolTip.TipProperty, null);
        }

        private static Control CreateTooltip(IReadOnlyList<LspDiagnostic> diagnostics, string? hover)
        {
            var panel = new StackPanel { Spacing = 6, MaxWidth = 700 };
            // Diagnostics come first in the tooltip, each coloured by its severity.
            foreach (var diagnostic in diagnostics)
            {
                // A diagnostic that has a code is shown as 'code: message'.
                panel.Children.Add(new TextBlock
                {
                    Text = diagnostic.Code is null ? diagnostic.Message : $"{diagnostic.Code}: {diagnostic.Message}",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = DiagnosticRenderer.BrushFor(diagnostic.Severity)
                });
            }
            // The hover text follows the diagnostics, in the editor font at size 12.
            if (hover is not null)
                panel.Children.Add(new TextBlock { Text = hover, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontFamily = EditorDocument.EditorFont, FontSize = 12 });
            return panel;
        }
    }
}
