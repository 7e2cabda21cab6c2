using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using AvaloniaEdit.Document;
using StreamJsonRpc;

namespace TordaTia.Studio.Services.Lsp;

internal partial class LanguageServerManager
{
    /// <summary>
    /// Answers the hierarchy requests of one session; a nullish answer is an empty list, and a node's source
    /// outside the disk is downloaded from the session.
    /// </summary>
    private sealed class HierarchySource(Session session) : IHierarchySource
    {
        /// <summary>
        /// item.Raw is the JSON the server gave for the node, sent back unchanged.
        /// </summary>
        private async Task<JsonElement?> RequestAsync(string method, LspHierarchyItem item, CancellationToken cancellationToken)
        {
            // A stopped session, or one that never started, answers nothing.
            if (session.Stopping || session.Client is not { } client)
            {
                return null;
            }
            try
            {
                var result = await client.RequestAsync(method,
                    new { item = JsonDocument.Parse(item.Raw).RootElement }, cancellationToken);
                // A null answer becomes an empty array, so the caller gets an empty list. Null is
                // kept for "could not ask".
                return result.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                    ? JsonDocument.Parse("[]").RootElement : result;
            }
            catch (Exception ex) when (ex is RemoteRpcException or ObjectDisposedException)
            {
                return null;
            }
        }

        public async Task<List<LspHierarchyCall>?> CallsAsync(LspHierarchyItem item, bool incoming, CancellationToken cancellationToken)
        {
            var result = await RequestAsync(incoming ? "callHierarchy/incomingCalls" : "callHierarchy/outgoingCalls",
                item, cancellationToken);
            // Incoming calls carry their node under "from", outgoing ones under "to".
            return result is { } value ? Lsp.ParseHierarchyCalls(value, incoming ? "from" : "to") : null;
        }

        public async Task<List<LspHierarchyItem>?> TypesAsync(LspHierarchyItem item, bool supertypes, CancellationToken cancellationToken)
        {
            var result = await RequestAsync(supertypes ? "typeHierarchy/supertypes" : "typeHierarchy/subtypes",
                item, cancellationToken);
            return result is { } value ? Lsp.ParseHierarchyItems(value) : null;
        }

        /// <summary>Downloads the symbol's enclosing source, opened at the symbol rather than the document top.</summary>
        public Task<LspVirtualDocument?> VirtualDocumentAsync(LspHierarchyItem item, CancellationToken cancellationToken) =>
            LanguageServerManager.VirtualDocumentAsync(
                session,
                item.Uri,
                item.SelectionRange,
                cancellationToken);
    }

    /// <summary>
    /// Fetches the source behind a document a server named: the session's answer to its content request for
    /// the scheme, sent with the whole document URI. Null when the session has no such request or no content.
    /// </summary>
    private static async Task<LspVirtualDocument?> VirtualDocumentAsync(Session session, string forUri,
        LspRange? selection, CancellationToken cancellationToken)
    {
        // This needs a content request configured for the URI's scheme and a client that has
        // started.
        if (Lsp.Scheme(forUri) is { } scheme && session.Definition.ContentRequests.TryGetValue(scheme, out var method)
            && session.Client is { } client)
        {
            try
            {
                var result = await client.RequestAsync(method, new { uri = forUri }, cancellationToken);
                // Only a non-empty string counts as content; anything else is no document.
                return result.ValueKind == JsonValueKind.String && (result.GetString() is { Length: > 0 } content)
                    ? new LspVirtualDocument(forUri, Lsp.VirtualTitle(forUri), content, selection)
                    : null;
            }
            catch (Exception ex) when (ex is RemoteRpcException or ObjectDisposedException)
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// The outline items a file holds, asked of the server of a document that is open: directly first, and for a
    /// file on disk the server does not have open, by opening it under the server only for the answer and
    /// closing it again. Null when no server can answer.
    /// </summary>
    public async Task<List<LspDocumentSymbol>?> FileSymbolsAsync(EditorDocument document, string path,
        CancellationToken cancellationToken)
    {
        // The server is the one tracking the given document; the path may name another file.
        if (await PrepareRequestAsync(document, "documentSymbolProvider") is not { } tracked)
        {
            return null;
        }
        var uri = Lsp.ToUri(path);
        var request = new { textDocument = new { uri } };
        try
        {
            // Asked directly first, since a server may answer for files it does not have open.
            var result = await tracked.Session.Client!.RequestAsync("textDocument/documentSymbol", request, cancellationToken);
            return result.ValueKind == JsonValueKind.Array ? Lsp.ParseDocumentSymbols(result) : null;
        }
        catch (RemoteRpcException) when (File.Exists(path) && !IsOpenIn(tracked.Session, path))
        {
            // The file is opened under the server below.
        }
        catch (Exception ex) when (ex is RemoteRpcException or ObjectDisposedException)
        {
            // Other remote failures, a lost connection when the fallback does not apply, and
            // disposal all give null.
            return null;
        }
        // The file is opened under the server on the spot and closed again with the answer in hand; answers are
        // cached by the file's modification time so the same file is not parsed again.
        DateTime modified;
        try
        {
            // The modification time is the cache key; an unreadable file gives null.
            modified = File.GetLastWriteTimeUtc(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        var key = (tracked.Session, path);
        // A cached null is reused too, so a file the server had no outline for is not asked about
        // again until it changes.
        if (_openedForSymbols.TryGetValue(key, out var cached) && cached.Modified == modified)
        {
            return cached.Symbols;
        }
        try
        {
            var client = tracked.Session.Client!;
            // The text is read before didOpen is sent, so a failed or cancelled read leaves
            // nothing open on the server. Version 1 is used because the file is only open for this
            // one request.
            await client.NotifyAsync("textDocument/didOpen", new
            {
                textDocument = new
                {
                    uri, languageId = tracked.LanguageId, version = 1,
                    text = await File.ReadAllTextAsync(path, cancellationToken),
                },
            });
            List<LspDocumentSymbol>? symbols;
            try
            {
                // Asked even if cancelled: the document is open now and must not stay open.
                var result = await client.RequestAsync("textDocument/documentSymbol", request, CancellationToken.None);
                symbols = result.ValueKind == JsonValueKind.Array ? Lsp.ParseDocumentSymbols(result) : null;
                // Keeps the cache bounded.
                if (_openedForSymbols.Count >= 200)
                {
                    // Everything is dropped at once, so the cache refills from empty after 200
                    // distinct entries.
                    _openedForSymbols.Clear();
                }
                // Stored even when the answer is null.
                _openedForSymbols[key] = (modified, symbols);
            }
            finally
            {
                // In finally, so the file is closed on the server even when the request fails; a
                // failed close is ignored.
                await SendSafelyAsync(client.NotifyAsync("textDocument/didClose", request));
            }
            return symbols;
        }
        catch (Exception ex) when (ex is RemoteRpcException or ObjectDisposedException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Whether an open document of the session is the file at the path, which needs nothing opened.</summary>
    private bool IsOpenIn(Session session, string path) =>
        _documents.Values.SelectMany(t => t).Any(t => t.Session == session && t.IsOpen
                                                      && string.Equals(t.Path, path, DocumentService.PathComparison));

    /// <summary>
    /// Whether the symbol at the offset can be renamed, and the placeholder to offer. A server without a
    /// prepare step allows it anywhere; false when no server can rename or the server declines.
    /// </summary>
    public async Task<(bool Allowed, string? Placeholder)> PrepareRenameAsync(EditorDocument document, int offset,
        CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, "renameProvider") is not { } tracked)
        {
            return (false, null);
        }
        // Only a server that can prepare a rename is asked; the others allow one anywhere.
        var capability = tracked.Session.Client!.Capabilities.GetProperty("renameProvider");
        // renameProvider may be just true or an options object; only an object whose
        // prepareProvider is true gets a prepare request.
        if (capability.ValueKind != JsonValueKind.Object
            || !capability.TryGetProperty("prepareProvider", out var prepare)
            || prepare.ValueKind != JsonValueKind.True)
        {
            // Allowed with no placeholder, leaving the caller to choose one.
            return (true, null);
        }
        // No answer, or a remote error, counts as the server declining.
        return await RequestAsync(tracked, "textDocument/prepareRename",
            PositionParams(tracked, offset), cancellationToken) is { } answer
            ? Lsp.ParsePrepareRename(answer)
            : (false, null);
    }

    /// <summary>
    /// Asks for a workspace edit renaming the symbol at the offset, from the first server that can rename.
    /// Null when none can answer.
    /// </summary>
    public async Task<LspWorkspaceEdit?> RenameAsync(EditorDocument document, int offset, string newName,
        CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, "renameProvider") is not { } tracked)
        {
            return null;
        }
        return await RequestAsync(tracked, "textDocument/rename", new
        {
            textDocument = new { uri = tracked.Uri },
            position = Lsp.ToLsp(Lsp.PositionAt(document.Editor.Document, offset)),
            newName
        }, cancellationToken) is { } result ? Lsp.ParseWorkspaceEdit(result) : null;
    }

    /// <summary>
    /// Every ready server's actions for a range: each server is asked with its own diagnostics that concern
    /// the range, so the ones that carry edits can offer repairs. Null when none of the servers can answer.
    /// </summary>
    public async Task<List<LspCodeAction>?> CodeActionsAsync(EditorDocument document, int startOffset, int endOffset,
        CancellationToken cancellationToken)
    {
        if (!_documents.TryGetValue(document, out var trackings))
        {
            return null;
        }
        // Stays null until a server qualifies. After that an empty list means servers were asked
        // but offered nothing.
        List<LspCodeAction>? actions = null;
        foreach (var tracked in trackings.ToList())
        {
            // Every tracking is asked in turn, each after its own startup, not just the first that
            // can answer.
            if (await tracked.Session.Ready is not { } client || !client.Supports("codeActionProvider") || !tracked.IsOpen)
            {
                continue;
            }
            // Each server gets its pending edits before being asked.
            await FlushAsync(tracked);
            var doc = document.Editor.Document;
            var start = Lsp.PositionAt(doc, startOffset);
            var end = Lsp.PositionAt(doc, endOffset);
            // Only this session's diagnostics that carry their original JSON and touch the range
            // are sent back, unchanged.
            var overlapping = DiagnosticsFrom(tracked.Session, tracked.Path)
                .Where(d => d.Raw != null && Overlaps(d.Range, start, end))
                .Select(d => JsonElement.Parse(d.Raw!))
                .ToArray();
            var result = await RequestAsync(tracked, "textDocument/codeAction", new
            {
                textDocument = new { uri = tracked.Uri },
                range = new { start = Lsp.ToLsp(start), end = Lsp.ToLsp(end) },
                context = new
                {
                    diagnostics = overlapping,
                    // Asked for explicitly by the user.
                    triggerKind = 1,
                },
            }, cancellationToken);
            actions ??= [];
            if (result is { } value)
            {
                // Tagged with the session so resolve and execute go back to the server that gave
                // the action.
                actions.AddRange(Lsp.ParseCodeActions(value).Select(a => FromServer(a, tracked.Session)));
            }
        }
        return actions;
    }

    /// <summary>Whether two ranges share any character — the diagnostics an action fixes.</summary>
    private static bool Overlaps(LspRange range, LspPosition start, LspPosition end) =>
        !(Compare(range.Start, end) > 0 || Compare(start, range.End) > 0);

    /// <summary>
    /// Lines first, then characters: (2,9) comes before (3,0). Overlaps uses inclusive ends, so a
    /// diagnostic ending at (3,5) touches a selection starting at (3,5).
    /// </summary>
    private static int Compare(LspPosition a, LspPosition b) => a.Line != b.Line ? a.Line.CompareTo(b.Line) : a.Character.CompareTo(b.Character);

    /// <summary>
    /// Signature help for a position — all the signatures the server offers and which one the code at that
    /// position is in — from the first server that can answer.
    /// </summary>
    public async Task<LspSignatureHelp?> SignatureHelpAsync(EditorDocument document, int offset, CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, "signatureHelpProvider") is not { } tracked)
        {
            return null;
        }
        return await RequestAsync(tracked, "textDocument/signatureHelp", PositionParams(tracked, offset), cancellationToken)
            is { } result ? Lsp.ParseSignatureHelp(result) : null;
    }

    /// <summary>
    /// Asks for the source's text edits under the given indentation options from the first server that can
    /// format. Null when no server can; an empty list when the server gives no edits.
    /// </summary>
    public async Task<List<LspTextEdit>?> FormatAsync(EditorDocument document, int tabSize, bool insertSpaces,
        CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, "documentFormattingProvider") is not { } tracked)
        {
            return null;
        }
        var result = await RequestAsync(tracked, "textDocument/formatting", new
        {
            textDocument = new { uri = tracked.Uri },
            options = new { tabSize, insertSpaces },
        }, cancellationToken);
        // No answer means no edits. Null is returned only when no server can format.
        return result is { } value ? Lsp.ParseTextEdits(value) : [];
    }

    /// <summary>A file's symbols, from the first server that can give the tree of a whole document.</summary>
    public async Task<List<LspDocumentSymbol>?> DocumentSymbolsAsync(EditorDocument document, CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, "documentSymbolProvider") is not { } tracked)
        {
            return null;
        }
        var result = await RequestAsync(tracked, "textDocument/documentSymbol", new
        {
            textDocument = new { uri = tracked.Uri },
        }, cancellationToken);
        return result is { } value ? Lsp.ParseDocumentSymbols(value) : [];
    }

    /// <summary>A file's folding ranges, from the first server that offers them.</summary>
    public async Task<List<LspFoldingRange>?> FoldingRangesAsync(EditorDocument document, CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, "foldingRangeProvider") is not { } tracked)
        {
            return null;
        }
        var result = await RequestAsync(tracked, "textDocument/foldingRange", new
        {
            textDocument = new { uri = tracked.Uri },
        }, cancellationToken);
        return result is { } value ? Lsp.ParseFoldingRanges(value) : [];
    }

    /// <summary>
    /// A file's semantic tokens, computed by a server; <see cref="SemanticTokensStale"/> is raised
    /// whenever a newer answer can be asked. Null when no server offers the whole file's tokens.
    /// </summary>
    public async Task<List<LspSemanticToken>?> SemanticTokensAsync(EditorDocument document, CancellationToken cancellationToken)
    {
        // The provider must be an options object whose "full" is true or an object, and whose
        // legend parses. A server offering only ranged tokens gets null.
        if (await PrepareRequestAsync(document, "semanticTokensProvider") is not { } tracked
            || tracked.Session.Client!.Capabilities.GetProperty("semanticTokensProvider") is not
                { ValueKind: JsonValueKind.Object } capability
            || !capability.TryGetProperty("full", out var full)
            || full.ValueKind is JsonValueKind.False or JsonValueKind.Null
            || Lsp.ParseSemanticLegend(capability) is not { } legend)
        {
            return null;
        }
        var result = await RequestAsync(tracked, "textDocument/semanticTokens/full", new
        {
            textDocument = new { uri = tracked.Uri },
        }, cancellationToken);
        return result is { } value ? Lsp.ParseSemanticTokens(value, legend) : [];
    }

    /// <summary>The inline hints of a file, computed by a server over its whole range.</summary>
    public async Task<List<LspInlayHint>?> InlayHintsAsync(EditorDocument document, CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, "inlayHintProvider") is not { } tracked)
        {
            return null;
        }
        // The range covers the whole document: from (0,0) to the position of the last character.
        var text = document.Editor.Document;
        var result = await RequestAsync(tracked, "textDocument/inlayHint", new
        {
            textDocument = new { uri = tracked.Uri },
            range = new
            {
                start = Lsp.ToLsp(new LspPosition(0, 0)),
                end = Lsp.ToLsp(Lsp.PositionAt(text, text.TextLength)),
            },
        }, cancellationToken);
        return result is { } value ? Lsp.ParseInlayHints(value) : [];
    }

    /// <summary>Raised when a server says a document's inlay hints should be asked for again.</summary>
    public event Action<EditorDocument>? InlayHintsStale;

    /// <summary>
    /// The characters at which the editor should start its automatic signature-help sessions, from the
    /// document's ready signature-help server: trigger and re-trigger characters together, since each can open
    /// a popup on its own.
    /// </summary>
    public IReadOnlyList<string> SignatureHelpTriggers(EditorDocument document)
    {
        if (ReadyFor(document, "signatureHelpProvider")?.Session.Client is not { } client)
        {
            return [];
        }
        // A provider given as a bare value, or missing, offers no trigger characters.
        if (!client.Capabilities.TryGetProperty("signatureHelpProvider", out var options)
            || options.ValueKind != JsonValueKind.Object)
        {
            return [];
        }
        // Entries that are not strings are dropped.
        IEnumerable<string> Read(string name) =>
            options.TryGetProperty(name, out var chars) && chars.ValueKind == JsonValueKind.Array
                ? chars.EnumerateArray().Select(c => c.GetString()).OfType<string>()
                : [];
        // Distinct keeps the first occurrence, so trigger characters come before re-trigger ones.
        return [.. Read("triggerCharacters").Concat(Read("retriggerCharacters")).Distinct()];
    }

    /// <summary>Applies a server's workspace edit — workspace/applyEdit — and reports whether it went through.</summary>
    public Func<LspWorkspaceEdit, Task<bool>>? EditApplier { get; set; }

    /// <summary>
    /// Sends a request to a registered server, starting it for the path's root — or the open workspace
    /// without a path — when it is not running. Null when the server is unavailable or could not start.
    /// </summary>
    public async Task<JsonElement?> RequestAsync(string serverId, string method, object parameters, string? path = null,
        CancellationToken cancellationToken = default)
    {
        // An unavailable server returns null without any start being tried.
        var definition = _definitions.FirstOrDefault(d => d.Id == serverId);
        if (definition == null || _unavailable.Contains(serverId))
        {
            return null;
        }
        // No path and no open workspace means there is no root to start under.
        var root = path != null ? RootFor(path) : _workspaceRoot();
        // This may start the server and waits for its initialization.
        if (root == null || EnsureSession(definition, root) is not { } session || await session.Ready is not { } client)
        {
            return null;
        }
        // Unlike the document requests, remote errors reach the caller here, and a null answer
        // comes back as a Null element.
        return await client.RequestAsync(method, parameters, cancellationToken);
    }

    /// <summary>
    /// The tracking of the document by the given server, or by its first server when that one does not track it,
    /// once its server is ready; null when it is not ready or has the document closed.
    /// </summary>
    private async Task<TrackedDocument?> TrackedByAsync(EditorDocument document, object? server)
    {
        if (!_documents.TryGetValue(document, out var trackings))
        {
            return null;
        }
        // The server is matched by reference. A tracking list is never empty, so falling back to
        // the first entry always finds one.
        var tracked = trackings.FirstOrDefault(t => t.Session == server) ?? trackings[0];
        // Waits for startup; a server that failed, or a document not yet opened, gives null.
        return await tracked.Session.Ready == null || !tracked.IsOpen ? null : tracked;
    }

    /// <summary>
    /// Asks the server that gave an action — or the document's first server when that one does not track it —
    /// to fill in the resolvable part of it, sending the action back as it came with the file's pending changes
    /// flushed so the server's notion of the file matches the editor. Returns the filled-in action, or the one
    /// that was asked with when the server cannot, declines, or fails.
    /// </summary>
    public async Task<LspCodeAction> ResolveCodeActionAsync(EditorDocument document, LspCodeAction action,
        CancellationToken cancellationToken)
    {
        TrackedDocument? tracked;
        // An action needing no resolve, or whose server is not ready, is returned as given.
        if (!action.NeedsResolve || await TrackedByAsync(document, action.Server) is not { } found)
        {
            return action;
        }
        tracked = found;
        await FlushAsync(tracked);
        // Only a codeActionProvider object whose resolveProvider is exactly true is asked.
        if (tracked.Session.Client!.Capabilities.TryGetProperty("codeActionProvider", out var capability)
            && capability.ValueKind == JsonValueKind.Object
            && capability.TryGetProperty("resolveProvider", out var resolve)
            && resolve.ValueKind == JsonValueKind.True
            && await RequestAsync(tracked, "codeAction/resolve",
                JsonElement.Parse(action.Raw!), cancellationToken) is { } result
            && Lsp.ParseCodeAction(result) is { } resolved)
        {
            // The resolved action is re-tagged, since it was parsed afresh from the server's
            // answer.
            return FromServer(resolved, tracked.Session);
        }
        return action;
    }

    /// <summary>The action, its command and its children, recursively, marked as coming from the session.</summary>
    private static LspCodeAction FromServer(LspCodeAction action, Session session) =>
        action with
        {
            Server = session,
            Command = action.Command == null ? null : action.Command with { Server = session },
            Children = [.. action.Children.Select(child => FromServer(child, session))],
        };

    /// <summary>
    /// A session's diagnostics for a file, leaving out its workspace report when it has a pulled report of the
    /// open document.
    /// </summary>
    private IEnumerable<LspDiagnostic> DiagnosticsFrom(Session session, string path)
    {
        if (!_bySource.TryGetValue(path, out var sources))
        {
            return [];
        }
        // For example, a session with both a document pull and a workspace report for this file
        // contributes only the pull.
        var hasDocument = sources.Keys.Any(k => k.Session == session && k.Kind == DiagnosticKind.Document);
        return sources.Where(s => s.Key.Session == session && (!hasDocument || s.Key.Kind != DiagnosticKind.Workspace))
            .SelectMany(s => s.Value);
    }

    /// <summary>
    /// Asks the server an action came from to execute the action's command with its arguments — the second
    /// phase of a refactoring. The server reports back the edits it made through <c>workspace/applyEdit</c>,
    /// handled by <see cref="ILspClientEvents.ApplyEditAsync"/>.
    /// </summary>
    public async Task ExecuteCommandAsync(EditorDocument document, LspCommand command, CancellationToken cancellationToken)
    {
        if (await TrackedByAsync(document, command.Server) is not { } tracked)
        {
            return;
        }
        // Arguments that are missing or not an array are sent as an empty array.
        var arguments = command.Arguments is { } json ? JsonElement.Parse(json) : default;
        await RequestAsync(tracked, "workspace/executeCommand",
            arguments.ValueKind == JsonValueKind.Array ? new { command = command.Command, arguments }
                : new { command = command.Command, arguments = Array.Empty<object?>() }, cancellationToken);
    }

    /// <summary>
    /// The completions a server offers at the offset, in the order they should be listed, from the first
    /// server that can answer. <paramref name="triggerCharacter"/> is the character that opened them, or
    /// null when the user asked.
    /// </summary>
    public async Task<List<LspCompletionItem>> CompletionAsync(EditorDocument document, int offset, string? triggerCharacter,
        CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, "completionProvider") is not { } tracked)
        {
            return [];
        }
        // triggerKind 2 means a trigger character opened completion; 1 means the user invoked it.
        object? context = triggerCharacter is { } trigger
            ? new { triggerKind = 2, triggerCharacter = trigger }
            : new { triggerKind = 1 };
        if (await RequestAsync(tracked, "textDocument/completion", new
        {
            textDocument = new { uri = tracked.Uri },
            position = Lsp.ToLsp(Lsp.PositionAt(document.Editor.Document, offset)),
            context,
        }, cancellationToken) is not { } result)
        {
            return [];
        }
        // Sorted by SortText with the ordinal comparer; items without one come first. The sort is
        // stable, so equal keys keep the server's order.
        return Lsp.ParseCompletion(result).OrderBy(i => i.SortText, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Fills in the resolvable parts of a completion item, sending it to the document's ready completion
    /// server when that server says results can be resolved. Returns the item unchanged when it cannot, the
    /// server declines, or the request fails.
    /// </summary>
    public async Task<LspCompletionItem> ResolveCompletionAsync(EditorDocument document, LspCompletionItem item,
        CancellationToken cancellationToken)
    {
        // ReadyFor neither waits for startup nor flushes edits; an item whose raw form is not an
        // object cannot be sent back.
        if (item.Raw.ValueKind != JsonValueKind.Object
            || ReadyFor(document, "completionProvider") is not { } tracked
            || tracked.Session.Client is not { } client
            || !client.Capabilities.TryGetProperty("completionProvider", out var options)
            || options.ValueKind != JsonValueKind.Object
            || !options.TryGetProperty("resolveProvider", out var resolve)
            || resolve.ValueKind != JsonValueKind.True)
        {
            return item;
        }
        return await RequestAsync(tracked, "completionItem/resolve", item.Raw, cancellationToken) is not { } result
            ? item
            : Lsp.MergeResolved(item, result);
    }

    /// <summary>The hover text for the position, from the first server that can answer.</summary>
    public async Task<string?> HoverAsync(EditorDocument document, int offset, CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, "hoverProvider") is not { } tracked)
        {
            return null;
        }
        return await RequestAsync(tracked, "textDocument/hover",
            PositionParams(tracked, offset), cancellationToken) is { } result
            ? Lsp.ParseHover(result)
            : null;
    }

    /// <summary>The definition of the symbol at the offset — a file, or a document downloaded from a source
    /// server — from the first server that can answer.</summary>
    public async Task<(LspLocation? Location, LspVirtualDocument? Document)> DefinitionAsync(EditorDocument document,
        int offset, CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, "definitionProvider") is not { } tracked)
        {
            return (null, null);
        }
        if (await RequestAsync(tracked, "textDocument/definition",
            PositionParams(tracked, offset), cancellationToken) is not { } result
            || Lsp.ParseLocationLinks(result) is not { Count: > 0 } locations)
        {
            return (null, null);
        }
        // Only the first location is used when the server gives several.
        var (uri, range) = locations[0];
        // A URI that is not a file has no path and is fetched as a server document instead.
        if (Lsp.ToPath(uri) is { } path)
        {
            return (new LspLocation(path, range), null);
        }
        // A location that is not a file is downloaded from the server, opened at the definition.
        var downloaded = await VirtualDocumentAsync(tracked.Session, uri, range, cancellationToken);
        return (null, downloaded);
    }

    /// <summary>Every reference to the symbol at the offset, from the first server that can answer.</summary>
    public async Task<List<LspLocation>?> ReferencesAsync(EditorDocument document, int offset,
        CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, "referencesProvider") is not { } tracked)
        {
            return null;
        }
        return await RequestAsync(tracked, "textDocument/references", new
        {
            textDocument = new { uri = tracked.Uri },
            position = Lsp.ToLsp(Lsp.PositionAt(document.Editor.Document, offset)),
            context = new { includeDeclaration = true },
        }, cancellationToken) is not { } result ? [] : Lsp.ParseLocations(result);
    }

    /// <summary>Where the symbol at the offset is implemented, from the first server that can answer.</summary>
    public async Task<List<LspLocation>?> ImplementationsAsync(EditorDocument document, int offset,
        CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, "implementationProvider") is not { } tracked)
        {
            return null;
        }
        return await RequestAsync(tracked, "textDocument/implementation",
            PositionParams(tracked, offset), cancellationToken) is not { } result ? [] : Lsp.ParseLocations(result);
    }

    /// <summary>
    /// The bases of the symbol at the offset, through the server's own bases request; only a server that
    /// advertises that experimental capability is asked.
    /// </summary>
    public async Task<List<LspLocation>?> BasesAsync(EditorDocument document, int offset,
        CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, "experimental.tordatiaBases") is not { } tracked)
        {
            return null;
        }
        return await RequestAsync(tracked, "tordatia/bases", PositionParams(tracked, offset), cancellationToken)
            is not { } result ? [] : Lsp.ParseLocations(result);
    }

    /// <summary>
    /// Prepares a call or type hierarchy at the offset: the session's source for the further levels and the
    /// root items. Null when no server can answer.
    /// </summary>
    public async Task<(IHierarchySource, List<LspHierarchyItem>)?> PrepareHierarchyAsync(EditorDocument document, int offset, bool types, CancellationToken cancellationToken)
    {
        if (await PrepareRequestAsync(document, types ? "typeHierarchyProvider" : "callHierarchyProvider") is not { } tracked)
        {
            return null;
        }
        var result = await RequestAsync(tracked, types ? "textDocument/prepareTypeHierarchy" : "textDocument/prepareCallHierarchy",
            PositionParams(tracked, offset), cancellationToken);
        // A null answer still yields the source, with no root items.
        return (new HierarchySource(tracked.Session), result is { } value ? Lsp.ParseHierarchyItems(value) : []);
    }
}
