/*
 * Serves Language Server Protocol requests for Visual Basic over header-delimited JSON-RPC,
 * answering each one from the Roslyn documents held in a VbWorkspace. The constructor binds the
 * connection to this object's private handlers, and RunAsync starts listening and finishes when
 * the client sends exit or disconnects. Initialize starts loading the workspace in the background,
 * and every document request first waits for that load through DocumentAsync. Text sync
 * notifications update the workspace and schedule a delayed diagnostics pass per file; a newer
 * edit cancels the older pass through _pendingDiagnostics. Completion keeps its last list in
 * _lastCompletion so that completionItem/resolve can find an item again by index.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Classification;
using Microsoft.CodeAnalysis.Completion;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.QuickInfo;
using Microsoft.CodeAnalysis.Text;
using StreamJsonRpc;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TordaTia.VbLanguageServer;

/// <summary>A Language Server Protocol server for Visual Basic, hosting the Roslyn Visual Basic compiler.</summary>
internal sealed class VbLanguageServer : IDisposable
{
    /// <summary>
    /// A diagnostics pass starts only after 300 ms pass with no newer schedule for the same path,
    /// so a burst of keystrokes costs one analysis.
    /// </summary>
    private static readonly TimeSpan DiagnosticsDelay = TimeSpan.FromMilliseconds(300);

    private readonly JsonRpc _rpc;
    private readonly VbWorkspace _workspace;
    private readonly MetadataSource _metadata = new();
    /// <summary>
    /// One cancellation source per path, compared ignoring case, so paths that differ only in
    /// letter case share one entry. Guarded by locking the dictionary itself, because
    /// ScheduleDiagnostics is called both from handlers and from the background load task in
    /// Initialize.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _pendingDiagnostics = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Completed by exit or by a disconnect, whichever comes first; TrySetResult makes the second
    /// one harmless. RunContinuationsAsynchronously keeps code awaiting RunAsync from running
    /// inline on the thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds only the most recent completion; a resolve for an older list fails the uri and
    /// position match and returns its item unchanged.
    /// </summary>
    private (string uri, int position, Document document, CompletionList list)? _lastCompletion;

    public VbLanguageServer(Stream input, Stream output)
    {
        _workspace = new VbWorkspace(Log);
        // Reads requests from input and writes replies to output, framing each message with
        // headers and serializing it with System.Text.Json.
        _rpc = new JsonRpc(new HeaderDelimitedMessageHandler(output, input, new SystemTextJsonFormatter()));
        // Every handler is private, so non-public invocation must be enabled or none of the
        // JsonRpcMethod methods would be reachable.
        _rpc.AddLocalRpcTarget(this, new JsonRpcTargetOptions { AllowNonPublicInvocation = true });
        // Covers a client that drops the stream without sending exit.
        _rpc.Disconnected += (_, _) => _exited.TrySetResult();
    }

    internal VbWorkspace Workspace => _workspace;

    public Task RunAsync()
    {
        _rpc.StartListening();
        // The returned task is _exited's task, so it stays pending until exit or disconnect.
        return _exited.Task;
    }

    /// <summary>
    /// Also passed to VbWorkspace as its logger.
    /// </summary>
    private static void Log(string message) => Console.Error.WriteLine(message);

    [JsonRpcMethod("initialize", UseSingleObjectParameterDeserialization = true)]
    private object Initialize(JsonElement parameters)
    {
        // Loading a solution can take a while on large projects, so the workspace loads in the background.
        var root = parameters.TryGetProperty("rootUri", out var uri) && uri.ValueKind == JsonValueKind.String
            ? Lsp.ToPath(uri.GetString()!)
            : parameters.TryGetProperty("rootPath", out var rootPath) && rootPath.ValueKind == JsonValueKind.String
                ? rootPath.GetString()
                : null;
        // rootUri is preferred over rootPath; when neither is a string, root is null and is still
        // passed to LoadAsync. The task is discarded, so initialize replies without waiting for
        // the load.
        _ = Task.Run(async () =>
        {
            await _workspace.LoadAsync(root);
            // Rescheduling each open path cancels any pass already waiting for it and starts a
            // fresh one once the workspace is loaded.
            foreach (var file in _workspace.OpenPaths)
            {
                ScheduleDiagnostics(file);
            }
        });

        // change = 2 means didChange carries ranged edits that DidChange applies one by one.
        // resolveProvider makes the client call completionItem/resolve, and the semantic token
        // legend uses the same SemanticTokens lists that Encode indexes into. The version is null
        // when the assembly carries none.
        return new
        {
            capabilities = new
            {
                textDocumentSync = new { openClose = true, change = 2 /* incremental */ },
                completionProvider = new { triggerCharacters = new[] { ".", " ", "(" }, resolveProvider = true },
                hoverProvider = true,
                definitionProvider = true,
                implementationProvider = true,
                referencesProvider = true,
                documentSymbolProvider = true,
                documentFormattingProvider = true,
                documentRangeFormattingProvider = true,
                semanticTokensProvider = new { legend = new { tokenTypes = SemanticTokens.Types, tokenModifiers = SemanticTokens.Modifiers }, full = true },
                experimental = new { basesProvider = true }
            },
            serverInfo = new { name = "TordaTia Studio Visual Basic", version = typeof(VbLanguageServer).Assembly.GetName().Version?.ToString() }
        };
    }

    [JsonRpcMethod("initialized", UseSingleObjectParameterDeserialization = true)]
    private void Initialized(JsonElement parameters) { }

    [JsonRpcMethod("shutdown")]
    private object? Shutdown() => null;

    [JsonRpcMethod("exit")]
    private void Exit() => _exited.TrySetResult();

    [JsonRpcMethod("textDocument/didOpen", UseSingleObjectParameterDeserialization = true)]
    private void DidOpen(JsonElement parameters)
    {
        var document = parameters.GetProperty("textDocument");
        var uri = document.GetProperty("uri").GetString();
        // URIs rejected by Lsp.IsFile never enter the workspace, so later requests for them find
        // no document and return empty results.
        if (uri is null || !Lsp.IsFile(uri))
        {
            return;
        }

        var path = Lsp.ToPath(uri);
        // The text property is assumed present; the null-forgiving operator hides a missing value.
        _workspace.Open(path, document.GetProperty("text").GetString()!);
        ScheduleDiagnostics(path);
    }

    [JsonRpcMethod("textDocument/didChange", UseSingleObjectParameterDeserialization = true)]
    private void DidChange(JsonElement parameters)
    {
        var uri = parameters.GetProperty("textDocument").GetProperty("uri").GetString();
        if (uri is null || !Lsp.IsFile(uri))
        {
            return;
        }

        var path = Lsp.ToPath(uri);
        // The changes are collected before the callback, which then walks them as a list.
        var changes = parameters.GetProperty("contentChanges").EnumerateArray().ToList();
        _workspace.Change(path, text =>
        {
            // Changes apply in array order, each range measured against the text left by the
            // previous change. For example, inserting "a" at 0:0 and then "b" at 0:0 yields "ba".
            // A change without a range replaces the whole text, and later changes apply on top of
            // it.
            foreach (var change in changes)
            {
                var newText = change.GetProperty("text").GetString()!;
                text = change.TryGetProperty("range", out var range)
                    ? text.WithChanges(new TextChange(Lsp.ToSpan(text, range), newText))
                    : SourceText.From(newText);
            }

            return text;
        });
        // Each edit reschedules, so only the last edit in a 300 ms burst leads to an analysis.
        ScheduleDiagnostics(path);
    }

    [JsonRpcMethod("textDocument/didClose", UseSingleObjectParameterDeserialization = true)]
    private void DidClose(JsonElement parameters)
    {
        var uri = parameters.GetProperty("textDocument").GetProperty("uri").GetString();
        if (!Lsp.IsFile(uri))
        {
            return;
        }

        _workspace.Close(Lsp.ToPath(uri!));
        // Publishing an empty list clears the file's markers in the client, because diagnostics
        // published for a URI replace the earlier ones.
        _ = _rpc.NotifyWithParameterObjectAsync("textDocument/publishDiagnostics", new { uri = uri, diagnostics = Array.Empty<object>() });
    }

    private void ScheduleDiagnostics(string path)
    {
        // A fresh source for every call; the one it replaces is cancelled under the lock before
        // the new one is stored.
        var cancellation = new CancellationTokenSource();
        lock (_pendingDiagnostics)
        {
            if (_pendingDiagnostics.Remove(path, out var previous))
            {
                previous.Cancel();
            }

            _pendingDiagnostics[path] = cancellation;
        }

        // Let burst edits settle before paying for a full analysis.
        _ = Task.Run(async () =>
        {
            try
            {
                // A newer schedule for the same path cancels this token, so Delay throws
                // OperationCanceledException and the catch below ends the pass silently.
                await Task.Delay(DiagnosticsDelay, cancellation.Token);
                // Diagnostics scheduled while the workspace is still loading wait here under the
                // same token.
                await _workspace.Loaded.WaitAsync(cancellation.Token);
                var document = _workspace.Find(path);
                // A path not in the workspace publishes nothing, so the client keeps whatever it
                // last received for it.
                if (document is null)
                {
                    return;
                }

                var model = await document.GetSemanticModelAsync(cancellation.Token);
                var text = await document.GetTextAsync(cancellation.Token);
                // Hidden diagnostics and those outside source are dropped. Error maps to 1 and
                // Warning to 2, and every other severity maps to 3, which LSP calls Information.
                // For example, an Info diagnostic at offsets 10 to 15 becomes severity 3 with the
                // range Lsp.ToRange gives for that span.
                var diagnostics = model!.GetDiagnostics(cancellationToken: cancellation.Token)
                    .Where(d => d.Severity != DiagnosticSeverity.Hidden && d.Location.IsInSource)
                    .Select(d => new
                    {
                        range = Lsp.ToRange(text, d.Location.SourceSpan),
                        severity = d.Severity == DiagnosticSeverity.Error ? 1 : d.Severity == DiagnosticSeverity.Warning ? 2 : 3,
                        code = d.Id,
                        source = "vbc",
                        message = d.GetMessage()
                    })
                    .ToArray();
                // Analysis may finish after a newer edit cancelled this pass; checking again keeps
                // the older result from overwriting the newer one.
                cancellation.Token.ThrowIfCancellationRequested();
                // The URI is rebuilt from the path with Lsp.ToUri rather than reusing the string
                // the client sent.
                await _rpc.NotifyWithParameterObjectAsync("textDocument/publishDiagnostics", new { uri = Lsp.ToUri(path), diagnostics = diagnostics });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // Any other failure is only logged, so the client keeps the diagnostics it last
                // got for this file.
                Log($"Checking {path} failed: {exception.Message}");
            }
        });
    }

    /// <summary>
    /// Adds the cursor offset that Lsp.ToPosition computes from the request's LSP position against
    /// the document's current text; null when DocumentAsync finds no document.
    /// </summary>
    private async Task<(Document document, SourceText text, int position)?> AtAsync(JsonElement parameters, CancellationToken cancellationToken)
    {
        if (await DocumentAsync(parameters, cancellationToken) is not { } found)
        {
            return null;
        }

        return (found.document, found.text, Lsp.ToPosition(found.text, parameters.GetProperty("position")));
    }

    /// <summary>
    /// Every handler using this waits for the workspace load, and a cancelled request ends the wait
    /// with OperationCanceledException, which goes back to the JSON-RPC layer.
    /// </summary>
    private async Task<(Document document, SourceText text)?> DocumentAsync(JsonElement parameters, CancellationToken cancellationToken)
    {
        await _workspace.Loaded.WaitAsync(cancellationToken);
        var uri = parameters.GetProperty("textDocument").GetProperty("uri").GetString();
        if (!Lsp.IsFile(uri) || _workspace.Find(Lsp.ToPath(uri!)) is not { } document)
        {
            return null;
        }

        return (document, await document.GetTextAsync(cancellationToken));
    }

    [JsonRpcMethod("textDocument/completion", UseSingleObjectParameterDeserialization = true)]
    private async Task<object?> CompletionAsync(JsonElement parameters, CancellationToken cancellationToken)
    {
        // Null when the document is not in the workspace.
        if (await AtAsync(parameters, cancellationToken) is not var (document, text, position))
        {
            return null;
        }

        // Recommendations.CompletionsAsync supplies the list used for both the reply and later
        // resolves.
        var list = await Recommendations.CompletionsAsync(document, position, cancellationToken);
        var uri = parameters.GetProperty("textDocument").GetProperty("uri").GetString()!;
        // Stores the Document snapshot along with the list, so a resolve describes items against
        // the same text the list came from.
        _lastCompletion = (uri, position, document, list);
        // All items share one edit range taken from list.Span. The label shows prefix, text and
        // suffix, but only DisplayText is inserted. data.index is the item's place in ItemsList,
        // which ResolveAsync uses to find it again.
        var range = Lsp.ToRange(text, list.Span);
        // Items are resolved one at a time when signatures are needed, so detail is left out.
        return new
        {
            isIncomplete = false,
            items = list.ItemsList.Select((item, index) => new
            {
                label = item.DisplayTextPrefix + item.DisplayText + item.DisplayTextSuffix,
                kind = Lsp.CompletionKind(item.Tags),
                sortText = item.SortText,
                filterText = item.FilterText,
                textEdit = new { range, newText = item.DisplayText },
                data = new { uri, position, index }
            }).ToArray()
        };
    }

    [JsonRpcMethod("completionItem/resolve", UseSingleObjectParameterDeserialization = true)]
    private async Task<JsonElement> ResolveAsync(JsonElement item, CancellationToken cancellationToken)
    {
        // Description computation binds the symbol, so it is resolved only for the item being shown.
        if (item.TryGetProperty("data", out var data)
            && _lastCompletion is { } last
            && data.GetProperty("uri").GetString() == last.uri
            && data.GetProperty("position").GetInt32() == last.position
            && data.GetProperty("index").GetInt32() is var index
            && index < last.list.ItemsList.Count
            && await Recommendations.DescriptionAsync(last.document, last.list.ItemsList[index], cancellationToken) is { Text.Length: > 0 } description)
        {
            // Splits at the first line break only: "Sub Foo()\r\nDoes X" gives the detail "Sub
            // Foo()" after the trailing carriage return is trimmed, and the documentation "Does
            // X".
            var parts = description.Text.Split('\n', 2);
            // The item is copied into a JsonObject so every field the client sent comes back
            // unchanged beside the new detail.
            var resolved = JsonSerializer.SerializeToNode(item)!.AsObject();
            resolved["detail"] = parts[0].TrimEnd('\r');
            if (parts.Length > 1 && parts[1].Trim().Length > 0)
            {
                // Documentation is added only when text remains after the first line and trimming.
                resolved["documentation"] = new JsonObject { ["kind"] = "plaintext", ["value"] = parts[1].Trim() };
            }

            return JsonSerializer.SerializeToElement(resolved);
        }

        // Returned as received when data is missing, the list has been replaced, the index is
        // beyond the list, or the description is empty.
        return item;
    }

    [JsonRpcMethod("textDocument/hover", UseSingleObjectParameterDeserialization = true)]
    private async Task<object?> HoverAsync(JsonElement parameters, CancellationToken cancellationToken)
    {
        if (await AtAsync(parameters, cancellationToken) is not var (document, text, position))
        {
            return null;
        }

        // No quick info, or quick info with no sections, gives a null hover.
        if (await Recommendations.QuickInfoAsync(document, position, cancellationToken) is not { Sections.IsEmpty: false } item)
        {
            return null;
        }

        var builder = new System.Text.StringBuilder();
        foreach (var section in item.Sections)
        {
            // Sections that are empty after trimming are skipped, and the rest are joined with a
            // blank line.
            var content = section.Text.Trim();
            if (content.Length == 0)
            {
                continue;
            }

            if (builder.Length > 0)
            {
                builder.Append("\n\n");
            }

            // The description is fenced as Visual Basic code: a description "Sub Foo()" followed
            // by a section "Does X" becomes "```vb\nSub Foo()\n```\n\nDoes X".
            if (section.Kind == QuickInfoSectionKinds.Description)
            {
                builder.Append("```vb\n").Append(content).Append("\n```");
            }
            else
            {
                builder.Append(content);
            }
        }

        // The range comes from item.Span, so the client highlights the span the quick info covers.
        return new { contents = new { kind = "markdown", value = builder.ToString() }, range = Lsp.ToRange(text, item.Span) };
    }

    [JsonRpcMethod("textDocument/definition", UseSingleObjectParameterDeserialization = true)]
    private async Task<object[]> DefinitionAsync(JsonElement parameters, CancellationToken cancellationToken)
    {
        if (await AtAsync(parameters, cancellationToken) is not var (document, _, position))
        {
            return [];
        }

        if (await SymbolFinder.FindSymbolAtPositionAsync(document, position, cancellationToken) is not { } symbol)
        {
            return [];
        }

        // An import refers to its target rather than to a location, so follow it there.
        if (symbol is IAliasSymbol alias)
        {
            symbol = alias.Target;
        }
        else
        {
            // OriginalDefinition maps a constructed generic such as List(Of Integer) back to its
            // definition, whose locations are the declaration.
            symbol = symbol.OriginalDefinition;
        }

        // ToLocation returns null for anything outside source, so a symbol known only from
        // metadata ends with an empty array here.
        var locations = symbol.Locations.Select<Location, object?>(ToLocation).OfType<object>().ToArray();
        // Metadata is used only when no source location exists and at least one metadata location
        // does.
        if (locations.Length == 0 && symbol.Locations.Any(l => l.IsInMetadata))
        {
            // Compiled symbols have no source; decompile their metadata so they can be read.
            if (_metadata.Locate(symbol) is not var (uri, line, column))
            {
                return [];
            }

            // The location is zero-width at the line and column Locate returned; the client can
            // then fetch that URI's text through tordatia/metadataSource, which asks the same
            // MetadataSource instance.
            var point = new { line, character = column };
            return [new { uri, range = new { start = point, end = point } }];
        }

        return locations;
    }

    /// <summary>
    /// Returns null for locations outside source or in trees without a file path; callers drop
    /// these nulls with OfType&lt;object&gt;(). Roslyn's zero-based lines and characters match LSP
    /// positions directly.
    /// </summary>
    private static object? ToLocation(Location location)
    {
        if (!location.IsInSource || location.SourceTree?.FilePath is not { Length: > 0 } path)
        {
            return null;
        }

        var span = location.GetLineSpan();
        return new
        {
            uri = Lsp.ToUri(path),
            range = new
            {
                start = new { line = span.StartLinePosition.Line, character = span.StartLinePosition.Character },
                end = new { line = span.EndLinePosition.Line, character = span.EndLinePosition.Character }
            }
        };
    }

    [JsonRpcMethod("tordatia/metadataSource", UseSingleObjectParameterDeserialization = true)]
    private string? MetadataSourceText(JsonElement parameters)
        => _metadata.Text(parameters.GetProperty("uri").GetString());

    [JsonRpcMethod("textDocument/references", UseSingleObjectParameterDeserialization = true)]
    private async Task<object[]> ReferencesAsync(JsonElement parameters, CancellationToken cancellationToken)
    {
        if (await AtAsync(parameters, cancellationToken) is not var (document, _, position))
        {
            return [];
        }

        if (await SymbolFinder.FindSymbolAtPositionAsync(document, position, cancellationToken) is not { } symbol)
        {
            return [];
        }

        // The declaration is included only when includeDeclaration is explicitly true; a missing
        // context counts as false.
        var includeDeclaration = parameters.TryGetProperty("context", out var context)
            && context.TryGetProperty("includeDeclaration", out var include)
            && include.ValueKind == JsonValueKind.True;
        // An alias is replaced by its target so references to the aliased symbol are found, not
        // references to the alias.
        if (symbol is IAliasSymbol { Target: { } target })
        {
            symbol = target;
        }

        // Searches the whole solution of the document's project.
        var references = await SymbolFinder.FindReferencesAsync(symbol, document.Project.Solution, cancellationToken);
        var locations = new List<Location>();
        foreach (var reference in references)
        {
            if (includeDeclaration)
            {
                locations.AddRange(reference.Definition.Locations);
            }

            // Implicit references are skipped, so only references that appear in the text are
            // returned.
            locations.AddRange(reference.Locations.Where(l => !l.IsImplicit).Select(l => l.Location));
        }

        // Distinct removes a declaration that is also reported as a reference. Sorting is by file
        // path ignoring case, then offset: B.vb at 5, a.vb at 40 and a.vb at 12 become a.vb 12,
        // a.vb 40, B.vb 5.
        return locations.Where(l => l.IsInSource).Distinct().OrderBy(l => l.SourceTree!.FilePath, StringComparer.OrdinalIgnoreCase).ThenBy(l => l.SourceSpan.Start)
            .Select<Location, object?>(ToLocation).OfType<object>().ToArray();
    }

    [JsonRpcMethod("textDocument/documentSymbol", UseSingleObjectParameterDeserialization = true)]
    private async Task<object[]> DocumentSymbolAsync(JsonElement parameters, CancellationToken cancellationToken)
    {
        if (await DocumentAsync(parameters, cancellationToken) is not var (document, text))
        {
            return [];
        }

        var root = await document.GetSyntaxRootAsync(cancellationToken) ?? throw new InvalidOperationException();
        // DocumentSymbols.For builds the reply from the syntax root and the document text.
        return DocumentSymbols.For(root, text);
    }

    [JsonRpcMethod("textDocument/implementation", UseSingleObjectParameterDeserialization = true)]
    private async Task<object[]> ImplementationAsync(JsonElement parameters, CancellationToken cancellationToken)
    {
        if (await AtAsync(parameters, cancellationToken) is not var (document, _, position) || await SymbolFinder.FindSymbolAtPositionAsync(document, position, cancellationToken) is not { } symbol)
        {
            return [];
        }

        var solution = document.Project.Solution;
        symbol = symbol.OriginalDefinition;
        // Order matters: an interface type gets all implementing types, any other named type all
        // derived classes, both transitively. An interface member then gets implementing members,
        // and any other method, property or event gets its overrides. Every other symbol gives
        // nothing.
        IEnumerable<ISymbol> implementations = symbol switch
        {
            INamedTypeSymbol { TypeKind: TypeKind.Interface } extendedType => await SymbolFinder.FindImplementationsAsync(extendedType, solution, transitive: true, cancellationToken: cancellationToken),
            INamedTypeSymbol extendedType => await SymbolFinder.FindDerivedClassesAsync(extendedType, solution, transitive: true, cancellationToken: cancellationToken),
            { ContainingType: { TypeKind: TypeKind.Interface } } => await SymbolFinder.FindImplementationsAsync(symbol, solution, cancellationToken: cancellationToken),
            IMethodSymbol or IPropertySymbol or IEventSymbol => await SymbolFinder.FindOverridesAsync(symbol, solution, cancellationToken: cancellationToken),
            _ => []
        };
        // Only source locations survive ToLocation, so implementations in referenced assemblies
        // are left out.
        return implementations.SelectMany(s => s.Locations).Select<Location, object?>(ToLocation).OfType<object>().ToArray();
    }

    [JsonRpcMethod("tordatia/bases", UseSingleObjectParameterDeserialization = true)]
    private async Task<object[]> BasesAsync(JsonElement parameters, CancellationToken cancellationToken)
    {
        if (await AtAsync(parameters, cancellationToken) is not var (document, _, position))
        {
            return [];
        }

        if (await SymbolFinder.FindSymbolAtPositionAsync(document, position, cancellationToken) is not { } symbol)
        {
            return [];
        }

        // The reverse of ImplementationAsync, one level deep: a type gives its base type and
        // directly listed interfaces, and a member gives the member it overrides plus its explicit
        // interface implementations.
        IEnumerable<ISymbol?> bases = symbol switch
        {
            INamedTypeSymbol type => [type.BaseType, .. type.Interfaces],
            IMethodSymbol method => [method.OverriddenMethod, .. method.ExplicitInterfaceImplementations],
            IPropertySymbol property => [property.OverriddenProperty, .. property.ExplicitInterfaceImplementations],
            IEventSymbol @event => [@event.OverriddenEvent, .. @event.ExplicitInterfaceImplementations],
            _ => []
        };
        // Nulls, such as a missing BaseType or OverriddenMethod, are dropped by OfType<ISymbol>()
        // before locations are read.
        return bases.OfType<ISymbol>().SelectMany(s => s.OriginalDefinition.Locations).Select<Location, object?>(ToLocation).OfType<object>().ToArray();
    }

    [JsonRpcMethod("textDocument/formatting", UseSingleObjectParameterDeserialization = true)]
    private Task<object[]> FormattingAsync(JsonElement parameters, CancellationToken cancellationToken)
        => FormatAsync(parameters, null, cancellationToken);

    [JsonRpcMethod("textDocument/rangeFormatting", UseSingleObjectParameterDeserialization = true)]
    private Task<object[]> RangeFormattingAsync(JsonElement parameters, CancellationToken cancellationToken)
        => FormatAsync(parameters, parameters.GetProperty("range"), cancellationToken);

    private async Task<object[]> FormatAsync(JsonElement parameters, JsonElement? range, CancellationToken cancellationToken)
    {
        if (await DocumentAsync(parameters, cancellationToken) is not var (document, text))
        {
            return [];
        }

        var options = parameters.GetProperty("options");
        // Tab size defaults to 4 when the client leaves it out.
        var tabSize = options.TryGetProperty("tabSize", out var size) ? size.GetInt32() : 4;
        // Spaces are used unless insertSpaces is explicitly false.
        var insertSpaces = !(options.TryGetProperty("insertSpaces", out var spaces) && spaces.ValueKind == JsonValueKind.False);

        // The client's tab size sets both the tab width and the indentation size.
        var editorOptions = (await document.GetOptionsAsync(cancellationToken)).WithChangedOption(FormattingOptions.UseTabs, !insertSpaces).WithChangedOption(FormattingOptions.TabSize, tabSize).WithChangedOption(FormattingOptions.IndentationSize, tabSize);
        // The line ending follows the first line's break: "a\nb" has End 1 and
        // EndIncludingLineBreak 2, a difference of 1, so "\n" is used. A two-character break, or a
        // single-line document, gets "\r\n".
        var newLine = text.Lines.Count > 1 && text.Lines[0].EndIncludingLineBreak - text.Lines[0].End == 1 ? "\n" : "\r\n";
        var documentOptions = editorOptions.WithChangedOption(FormattingOptions.NewLine, newLine);
        // Lsp.ToSpan turns the requested range into offsets.
        var span = range is { } r ? Lsp.ToSpan(text, r) : new TextSpan(0, text.Length);
        var formatted = await Formatter.FormatAsync(document, span, documentOptions, cancellationToken);
        // Changes are computed against the unformatted document and mapped with its text, since
        // every LSP edit in one reply refers to the document before any edit is applied. A null
        // NewText becomes an empty string, which deletes the span.
        return (await formatted.GetTextChangesAsync(document, cancellationToken)).Select(c => new { range = Lsp.ToRange(text, c.Span), newText = c.NewText ?? "" }).ToArray();
    }

    [JsonRpcMethod("textDocument/semanticTokens/full", UseSingleObjectParameterDeserialization = true)]
    private async Task<object?> SemanticTokensAsync(JsonElement parameters, CancellationToken cancellationToken)
    {
        if (await DocumentAsync(parameters, cancellationToken) is not var (document, text))
        {
            return null;
        }

        // Classifies the whole text, so every request returns tokens for the full document.
        var spans = await Classifier.GetClassifiedSpansAsync(document, new TextSpan(0, text.Length), cancellationToken);
        // Encode produces the data array whose indexes refer to the same SemanticTokens lists
        // advertised in Initialize.
        return new { data = SemanticTokens.Encode(text, spans) };
    }

    public void Dispose()
    {
        // The connection is closed before the workspace is disposed.
        _rpc.Dispose();
        _workspace.Dispose();
    }
}
