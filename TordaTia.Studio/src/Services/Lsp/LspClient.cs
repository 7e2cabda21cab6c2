/*
 * Runs a language server as a child process, or talks to the streams it is given, and exchanges
 * JSON-RPC messages with it framed by headers. Start builds the process and passes its standard
 * input and output to the constructor, which maps server-to-client methods onto ServerRequests and
 * then begins listening. InitializeAsync must run next, because the capability properties all read
 * the Capabilities object it stores. Outgoing notifications go out one at a time through a send
 * lock, and requests wait for that lock to clear first. Incoming calls become calls on the
 * ILspClientEvents sink, and DisposeAsync runs the shutdown and exit handshake before killing
 * whatever is still running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TordaTia.Sdk;
using StreamJsonRpc;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// JSON-RPC connection to one language server: LSP framing over its
/// standard streams, base-protocol message handling, and teardown with escalation.
/// </summary>
internal sealed class LspClient : IAsyncDisposable
{
    /// <summary>
    /// This client's release, advertised as <c>clientInfo.version</c> — a server may branch
    /// on it. Read from the entry assembly's version stamp rather than a constant, so the
    /// advertised value cannot drift from what is built; <c>0.0.0</c> when the entry assembly
    /// carries none.
    /// </summary>
    private static readonly string ClientVersion =
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The single JSON-RPC connection. Both outgoing calls and the ServerRequests handlers run
    /// through it.
    /// </summary>
    private readonly JsonRpc _rpc;
    /// <summary>
    /// Null when the client was built over bare streams. Then disposal only closes the connection
    /// and has no process to wait for or kill.
    /// </summary>
    private readonly Process? _process;
    /// <summary>
    /// Sink for everything the server reports. It is called from the connection's listening side,
    /// not from the caller of RequestAsync.
    /// </summary>
    private readonly ILspClientEvents _events;
    /// <summary>
    /// Holds one permit. It serialises notifications so they reach the server in the order
    /// NotifyAsync was called.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Diagnostic sources the server registered at run time. The list is its own lock object,
    /// because registration runs on the connection while DiagnosticSources is read by callers.
    /// </summary>
    private readonly List<LspDiagnosticSource> _registeredSources = [];
    /// <summary>
    /// Maps a partialResultToken to its handler. It is concurrent because subscriptions are added
    /// by callers while Progress reads them on the connection.
    /// </summary>
    private readonly ConcurrentDictionary<string, Action<JsonElement>> _partialResults = new();
    /// <summary>
    /// Set by InitializeAsync and read back when the server asks for its workspace folders. Until
    /// then it is empty.
    /// </summary>
    private string _rootPath = "";

    public LspClient(Stream toServer, Stream fromServer, ILspClientEvents events, Process? process = null)
    {
        _events = events;
        _process = process;

        // The Web defaults write camelCase property names, as LSP expects. WhenWritingNull drops
        // null members, so for example a null initializationOptions is left out of the message
        // entirely.
        var formatter = new SystemTextJsonFormatter
        {
            JsonSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            },
        };

        // Messages are framed by headers in both directions. Only the incoming stream passes
        // through NullParamsFilter.
        var handler = new HeaderDelimitedMessageHandler(toServer, NullParamsFilter.Wrap(fromServer), formatter);
        _rpc = new JsonRpc(handler);

        // The handler object is added before StartListening, so a request the server sends right
        // away already has a method to land on.
        _rpc.AddLocalRpcTarget(new ServerRequests(this));
        _rpc.Disconnected += (_, e) =>
        {
            // Only stream and parse failures are logged. An orderly close still reports OnExited,
            // but adds no log line.
            if (e.Reason is DisconnectedReason.StreamError or DisconnectedReason.ParseError)
            {
                events.OnLog($"The connection to the server failed: {e.Description}");
            }

            events.OnExited();
        };
        // Listening starts last, after the local target and the Disconnected handler are in place,
        // so no incoming message or early disconnect is lost.
        _rpc.StartListening();
    }

    /// <summary>
    /// The server's capabilities object from the initialize result. It is default until
    /// InitializeAsync completes.
    /// </summary>
    public JsonElement Capabilities { get; private set; }

    public TextDocumentSyncKind SyncKind
    {
        get
        {
            // The server may send textDocumentSync as a bare number or as an object with a change
            // member. For example, 2 and {"change":2} both give kind 2, and an object without
            // change gives None.
            if (!Capabilities.TryGetProperty("textDocumentSync", out var sync)) return TextDocumentSyncKind.None;
            return sync.ValueKind == JsonValueKind.Number
                ? (TextDocumentSyncKind)sync.GetInt32()
                : sync.TryGetProperty("change", out var change)
                    ? (TextDocumentSyncKind)change.GetInt32()
                    : TextDocumentSyncKind.None;
        }
    }

    /// <summary>
    /// True when diagnosticProvider is present and is neither false nor null, so an object value
    /// counts as support.
    /// </summary>
    public bool UsesPullDiagnostics => Supports("diagnosticProvider");

    /// <summary>
    /// Pull-diagnostic sources the server offers: those it registered dynamically, else the one
    /// its static <c>diagnosticProvider</c> capability declares.
    /// </summary>
    public IReadOnlyList<LspDiagnosticSource> DiagnosticSources
    {
        get
        {
            // Registered sources are copied under the lock, so the caller gets a snapshot that
            // later registrations cannot change.
            lock (_registeredSources)
                if (_registeredSources.Count > 0) return [.. _registeredSources];
            // The static capability only counts when it is an object. workspaceDiagnostics is true
            // only for a literal JSON true, and any other value or a missing member gives false.
            return Capabilities.TryGetProperty("diagnosticProvider", out var provider) && provider.ValueKind == JsonValueKind.Object
                ? [new LspDiagnosticSource(null, provider.TryGetProperty("identifier", out var identifier) ? identifier.GetString() : null,
                    provider.TryGetProperty("workspaceDiagnostics", out var workspace) && workspace.ValueKind == JsonValueKind.True,
                    Array.Empty<string>())]
                : [];
        }
    }

    public IReadOnlyList<string> CompletionTriggerCharacters
    {
        get
        {
            if (!Capabilities.TryGetProperty("completionProvider", out var provider) ||
                provider.ValueKind != JsonValueKind.Object ||
                !provider.TryGetProperty("triggerCharacters", out var triggers))
            {
                return [];
            }
            // Trigger entries that are not strings are dropped by OfType rather than returned as
            // null.
            return [.. triggers.EnumerateArray().Select(t => t.GetString()).OfType<string>()];
        }
    }

    /// <summary>
    /// Walks a dotted path through Capabilities. For example, "completionProvider.resolveProvider"
    /// looks up completionProvider and then resolveProvider in it. Any missing step, or a step that
    /// is not an object, gives false.
    /// </summary>
    public bool Supports(string capability)
    {
        // Capabilities is copied into a local because TryGetProperty reassigns it at each step of
        // the walk.
        var value = Capabilities;
        foreach (var part in capability.Split('.'))
        {
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(part, out value))
                return false;
        }
        // Any value other than false or null at the end counts as support, including an options
        // object, true, or an empty object. Before initialize the value is undefined, so the first
        // step already returns false.
        return value.ValueKind is not (JsonValueKind.False or JsonValueKind.Null);
    }

    /// <summary>Launches the server process and connects to it over its standard streams.</summary>
    public static LspClient Start(LanguageServerLaunch launch, string workingDirectory, ILspClientEvents events)
    {
        // Shell execution is off, so the file name must be a real executable or resolvable name.
        // That is why the command passes through ResolveCommand first.
        var startInfo = new ProcessStartInfo(ResolveCommand(launch.Command))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = workingDirectory,
        };
        // ArgumentList passes each argument separately, so the runtime quotes ones that contain
        // spaces, with no joining by hand.
        foreach (var argument in launch.Arguments)
            startInfo.ArgumentList.Add(argument);
        // Launch entries overwrite variables of the same name inherited from the studio's
        // environment. A null Environment adds nothing.
        foreach (var (key, value) in launch.Environment ?? new Dictionary<string, string>())
            startInfo.Environment[key] = value;

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // Standard error is read line by line and forwarded as log text. Blank lines are skipped.
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data)) events.OnLog(e.Data);
        };
        process.Start();
        // Tied to the studio's lifetime before any grandchildren exist to matter:
        // one a server forks is then the job's, and dies with it.
        ChildProcessJob.Add(process);
        // Error reading begins only after the process exists and the handler is attached. Standard
        // output is left unread here, because the JSON-RPC handler owns it.
        process.BeginErrorReadLine();

        return new LspClient(process.StandardInput.BaseStream, process.StandardOutput.BaseStream, events, process);
    }

    /// <summary>
    /// Resolves a server command before launch. On Windows, a bare command name without an
    /// extension is looked up on <c>PATH</c> with each of the <c>PATHEXT</c> extensions, so a
    /// script such as a <c>.cmd</c> wrapper is started by its full file name; otherwise the
    /// command is returned unchanged.
    /// </summary>
    internal static string ResolveCommand(string command)
    {
        // Rooted paths and names that already carry an extension are left alone, as is every
        // command on other systems.
        if (!OperatingSystem.IsWindows() || Path.IsPathRooted(command) || Path.HasExtension(command))
            return command;

        // When PATHEXT is unset, the common Windows executable extensions are tried.
        var extensions = (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD")
            .Split(';', StringSplitOptions.RemoveEmptyEntries);
        var directories = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        // The directory is the outer loop, so an earlier PATH entry wins. With PATH "C:\a;C:\b"
        // and PATHEXT ".EXE;.CMD", "srv" is tried as C:\a\srv.EXE, C:\a\srv.CMD, C:\b\srv.EXE and
        // then C:\b\srv.CMD.
        foreach (var directory in directories)
        {
            foreach (var extension in extensions)
            {
                // PATH entries may be wrapped in quotes. These are stripped before the file name
                // is combined.
                var candidate = Path.Combine(directory.Trim('"'), command + extension);
                if (File.Exists(candidate)) return candidate;
            }
        }

        // When no candidate exists, the bare name is returned, and process start reports the
        // failure.
        return command;
    }

    /// <summary>
    /// Must be awaited before any other request or notification. The capability properties and
    /// WorkspaceFolders depend on what it stores.
    /// </summary>
    public async Task InitializeAsync(string rootPath, object? initializationOptions, CancellationToken cancellationToken)
    {
        // Kept so a later workspace/workspaceFolders request returns the same folder that
        // initialize announced.
        _rootPath = rootPath;
        var rootUri = Lsp.ToUri(rootPath);
        // This call goes straight to the connection without the send lock, because nothing else
        // should be sent before initialize is answered.
        var result = await _rpc.InvokeWithParameterObjectAsync<JsonElement>("initialize", new
        {
            processId = Environment.ProcessId,
            clientInfo = new
            {
                name = "MelvoDex",
                version = ClientVersion,
            },
            rootUri,
            rootPath,
            workspaceFolders = new[]
            {
                new { uri = rootUri, name = Path.GetFileName(rootPath.TrimEnd(Path.DirectorySeparatorChar)) },
            },
            initializationOptions,
            capabilities = new
            {
                workspace = new
                {
                    applyEdit = true,
                    configuration = true,
                    workspaceFolders = true,
                    workspaceEdit = new
                    {
                        documentChanges = true,
                        resourceOperations = new[] { "create", "rename", "delete" },
                        failureHandling = "abort",
                    },
                    semanticTokens = new { refreshSupport = true },
                    diagnostics = new { refreshSupport = true },
                    inlayHint = new { refreshSupport = true },
                },
                textDocument = new
                {
                    synchronization = new { didSave = true },
                    // Servers without a pull mode (typescript-language-server) push diagnostics only to a client that declares this.
                    publishDiagnostics = new { },
                    completion = new
                    {
                        contextSupport = true,
                        completionItem = new
                        {
                            snippetSupport = false,
                            documentationFormat = new[] { "plaintext", "markdown" },
                            resolveSupport = new { properties = new[] { "detail", "documentation" } },
                        },
                    },
                    hover = new { contentFormat = new[] { "markdown", "plaintext" } },
                    definition = new { linkSupport = true },
                    typeDefinition = new { linkSupport = true },
                    references = new { },
                    documentSymbol = new { hierarchicalDocumentSymbolSupport = true },
                    documentHighlight = new { },
                    codeAction = new
                    {
                        codeActionLiteralSupport = new
                        {
                            codeActionKind = new { valueSet = new[] { "", "quickfix", "refactor", "refactor.extract", "refactor.inline", "refactor.rewrite", "source", "source.organizeImports", "source.fixAll" } },
                        },
                        isPreferredSupport = true,
                        disabledSupport = true,
                        dataSupport = true,
                        resolveSupport = new { properties = new[] { "edit", "command" } },
                    },
                    rename = new { prepareSupport = true },
                    foldingRange = new { lineFoldingOnly = false },
                    formatting = new { },
                    rangeFormatting = new { },
                    selectionRange = new { },
                    semanticTokens = new
                    {
                        requests = new { full = true },
                        tokenTypes = SemanticTokenTypes,
                        tokenModifiers = SemanticTokenModifiers,
                        formats = new[] { "relative" },
                        overlappingTokenSupport = false,
                        multilineTokenSupport = false,
                        serverCancelSupport = true,
                    },
                    signatureHelp = new
                    {
                        signatureInformation = new
                        {
                            documentationFormat = new[] { "plaintext", "markdown" },
                            parameterInformation = new { labelOffsetSupport = true },
                            activeParameterSupport = true,
                        },
                    },
                    inlayHint = new { dynamicRegistration = false },
                    diagnostic = new { dynamicRegistration = true, relatedDocumentSupport = false },
                },
                window = new { workDoneProgress = true },
                general = new { positionEncodings = new[] { "utf-16" } },
            },
        }, cancellationToken);

        // The element is cloned so it no longer depends on the response's JSON buffer and stays
        // readable for the client's lifetime.
        Capabilities = result.GetProperty("capabilities").Clone();
        // LSP requires the initialized notification after the initialize response and before other
        // traffic. It goes through NotifyAsync so later notifications queue behind it.
        await NotifyAsync("initialized", new { });
    }

    /// <summary>
    /// Takes no cancellation token. Once called, a notification always waits its turn and is sent,
    /// which keeps the order of document changes intact.
    /// </summary>
    public async Task NotifyAsync(string method, object parameters)
    {
        await _sendLock.WaitAsync();
        try
        {
            await _rpc.NotifyWithParameterObjectAsync(method, parameters);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Acquiring and releasing the lock at once makes the request wait until any notification being
    /// written has gone out. For example, a completion request issued after a didChange follows it.
    /// Requests do not hold the lock while awaiting a reply, so they run concurrently.
    /// </summary>
    public async Task<JsonElement> RequestAsync(string method, object parameters, CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken);
        _sendLock.Release();
        return await _rpc.InvokeWithParameterObjectAsync<JsonElement>(method, parameters, cancellationToken);
    }

    /// <summary>
    /// Routes a <c>$/progress</c> notification carrying <paramref name="token"/> to
    /// <paramref name="onPartialResult"/> instead of the progress indicator — partial-result
    /// chunks arrive under the token the request's <c>partialResultToken</c> named.
    /// </summary>
    public IDisposable OnPartialResult(string token, Action<JsonElement> onPartialResult)
    {
        // Registering a token that is already present replaces its handler.
        _partialResults[token] = onPartialResult;
        // Disposing the subscription removes the token's entry. Later $/progress messages with
        // that token then fall through to the ordinary progress handling.
        return new Subscription(() => _partialResults.TryRemove(token, out _));
    }

    public async ValueTask DisposeAsync()
    {
        // Stays empty unless the shutdown request succeeds, so a wedged or vanished server goes
        // straight to the kill path with no descendant wait.
        var started = new List<Process>();
        try
        {
            // The shutdown reply gets three seconds. A cancelled wait lands in the catch below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await _rpc.InvokeWithParameterObjectAsync<object>("shutdown", null, timeout.Token);
            // Snapshotted now, before the server gets the chance to clean up and
            // exit on its own — a worker it daemonised survives its parent, which
            // is the case the descendant set exists for.
            if (_process is { HasExited: false })
                started = ProcessTree.Descendants(_process);
            await _rpc.NotifyWithParameterObjectAsync("exit", null);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ConnectionLostException or ObjectDisposedException or RemoteRpcException or IOException)
        {
            // The server is already gone or wedged; fall through to the kill below.
        }

        _rpc.Dispose();

        // The server gets two seconds to exit after exit was sent. After that it is killed
        // together with its whole process tree.
        if (_process is { HasExited: false } && !_process.WaitForExit(2000))
            _process.Kill(entireProcessTree: true);
        // Descendants snapshotted earlier get up to two more seconds, polled every 100 ms, to exit
        // on their own before ProcessTree.Stop handles any still running.
        if (started.Count > 0)
        {
            var deadline = DateTime.UtcNow.AddSeconds(2);
            while (DateTime.UtcNow < deadline && started.Any(p => !HasExited(p)))
                await Task.Delay(100);
            ProcessTree.Stop(started);
        }

        // Disposed last, after every HasExited and Kill call on it is done.
        _process?.Dispose();
    }

    /// <summary>
    /// Whether <paramref name="process"/> has exited. <see cref="Process.HasExited"/> throws
    /// once the process can no longer be monitored — which is what exiting means from the
    /// outside — and a process that is gone is exactly what every caller asks about.
    /// </summary>
    private static bool HasExited(Process process)
    {
        try { return process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }

    /// <summary>
    /// The semantic token types the client can colour, sent in the initialize capabilities.
    /// </summary>
    private static readonly string[] SemanticTokenTypes =
    [
        "namespace", "type", "class", "enum", "interface", "struct", "typeParameter", "parameter",
        "variable", "property", "enumMember", "event", "function", "method", "macro", "keyword",
        "modifier", "comment", "string", "number", "regexp", "operator", "decorator",
    ];

    /// <summary>
    /// The semantic token modifiers the client understands, sent alongside the types.
    /// </summary>
    private static readonly string[] SemanticTokenModifiers =
    [
        "declaration", "definition", "readonly", "static", "deprecated", "abstract", "async",
        "modification", "documentation", "defaultLibrary",
    ];

    /// <summary>
    /// Wraps an action so that disposing the returned handle runs it once per Dispose call.
    /// </summary>
    private sealed class Subscription(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }

    /// <summary>Requests and notifications the server sends the client, answered into <see cref="LspClient"/>.</summary>
    private sealed class ServerRequests
    {
        /// <summary>
        /// Gives the handlers access to the owning client's private event sink, registrations and
        /// root path.
        /// </summary>
        private readonly LspClient _client;

        public ServerRequests(LspClient client)
        {
            _client = client;
        }

        /// <summary>
        /// With single-object deserialization, the whole params object arrives as one JsonElement.
        /// The same holds for the other attributed handlers that set it.
        /// </summary>
        [JsonRpcMethod("textDocument/publishDiagnostics", UseSingleObjectParameterDeserialization = true)]
        public void PublishDiagnostics(JsonElement parameters)
        {
            // A URI that Lsp.ToPath turns into null is ignored, and no diagnostics are reported
            // for it.
            var path = Lsp.ToPath(parameters.GetProperty("uri").GetString());
            if (path is not null)
                _client._events.OnDiagnostics(path, Lsp.ParseDiagnostics(parameters.GetProperty("diagnostics")));
        }

        /// <summary>
        /// A request, so returning null sends the server an empty successful reply. The other
        /// refresh handlers follow the same pattern.
        /// </summary>
        [JsonRpcMethod("workspace/diagnostic/refresh")]
        public object? DiagnosticRefresh()
        {
            _client._events.OnDiagnosticsRefresh();
            return null;
        }

        [JsonRpcMethod("$/progress", UseSingleObjectParameterDeserialization = true)]
        public void Progress(JsonElement parameters)
        {
            // Partial-result handlers take priority. A string token with a subscription gets the
            // raw value, and nothing reaches the progress indicator.
            if (parameters.TryGetProperty("token", out var token) && token.ValueKind == JsonValueKind.String &&
                _client._partialResults.TryGetValue(token.GetString()!, out var onPartialResult))
            {
                // The value is cloned because the handler may keep it after this message's buffer
                // is released.
                onPartialResult(parameters.GetProperty("value").Clone());
                return;
            }
            // Work-done progress needs an object value with a kind. Anything else is ignored.
            if (!parameters.TryGetProperty("value", out var value) || value.ValueKind != JsonValueKind.Object)
                return;
            if (!value.TryGetProperty("kind", out var kind))
                return;
            var state = kind.GetString();
            var title = value.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            var message = value.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            // percentage is reported only when it is a JSON number. Title and message are likewise
            // null unless they are strings.
            int? percentage = value.TryGetProperty("percentage", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : null;
            // Only the "end" kind closes the report. "begin" and "report" both update it.
            _client._events.OnProgress(title, message, percentage, end: state == "end");
        }

        [JsonRpcMethod("window/logMessage", UseSingleObjectParameterDeserialization = true)]
        public void LogMessage(JsonElement parameters)
        {
            // A missing message text becomes an empty log line instead of null.
            _client._events.OnLog(parameters.GetProperty("message").GetString() ?? "");
        }

        [JsonRpcMethod("window/showMessage", UseSingleObjectParameterDeserialization = true)]
        public void ShowMessage(JsonElement parameters)
        {
            _client._events.OnLog(parameters.GetProperty("message").GetString() ?? "");
        }

        [JsonRpcMethod("window/showMessageRequest", UseSingleObjectParameterDeserialization = true)]
        public object? ShowMessageRequest(JsonElement parameters)
        {
            _client._events.OnLog(parameters.GetProperty("message").GetString() ?? "");
            // Answering null tells the server that no action was chosen, so it does not wait on
            // the user.
            return null; // dismissed without choosing an action
        }

        [JsonRpcMethod("window/workDoneProgress/create", UseSingleObjectParameterDeserialization = true)]
        public object? CreateProgress(JsonElement parameters) => null;

        [JsonRpcMethod("client/registerCapability", UseSingleObjectParameterDeserialization = true)]
        public object? RegisterCapability(JsonElement parameters)
        {
            // Each registration passes through Lsp.ParseDiagnosticRegistration. Entries for which
            // it yields null are dropped, so only diagnostic sources are kept.
            var parsed = parameters.GetProperty("registrations").EnumerateArray()
                .Select(Lsp.ParseDiagnosticRegistration).OfType<LspDiagnosticSource>().ToList();
            if (parsed.Count > 0)
            {
                lock (_client._registeredSources)
                    _client._registeredSources.AddRange(parsed);
                // Listeners are notified outside the lock, and only when at least one source was
                // added.
                _client._events.OnDiagnosticSourcesChanged();
            }
            return null;
        }

        [JsonRpcMethod("client/unregisterCapability", UseSingleObjectParameterDeserialization = true)]
        public object? UnregisterCapability(JsonElement parameters)
        {
            // The member name is the spelling LSP uses for this message. Without that array,
            // nothing is removed.
            if (!parameters.TryGetProperty("unregisterations", out var unregisterations) ||
                unregisterations.ValueKind != JsonValueKind.Array)
                return null;
            var ids = unregisterations.EnumerateArray().Select(u => u.GetProperty("id").GetString()).ToHashSet();
            int removed;
            lock (_client._registeredSources)
                removed = _client._registeredSources.RemoveAll(s => ids.Contains(s.RegistrationId));
            if (removed > 0) _client._events.OnDiagnosticSourcesChanged();
            return null;
        }

        [JsonRpcMethod("workspace/configuration", UseSingleObjectParameterDeserialization = true)]
        public object?[] Configuration(JsonElement parameters)
        {
            // Returns one answer per requested item, in the same order as the items. A missing
            // section is passed to GetConfiguration as null.
            if (!parameters.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                return Array.Empty<object?>();
            return items.EnumerateArray()
                .Select(item => _client._events.GetConfiguration(item.TryGetProperty("section", out var s) ? s.GetString() : null))
                .ToArray();
        }

        [JsonRpcMethod("workspace/workspaceFolders")]
        public object?[] WorkspaceFolders()
        {
            // Mirrors the single folder sent in initialize. The separator is trimmed so that
            // "C:\proj\" is named "proj" rather than an empty string.
            return
            [
                new { uri = Lsp.ToUri(_client._rootPath), name = Path.GetFileName(_client._rootPath.TrimEnd(Path.DirectorySeparatorChar)) },
            ];
        }

        /// <summary>
        /// Applies a workspace edit the server asks for and reports whether it was applied.
        /// </summary>
        [JsonRpcMethod("workspace/applyEdit", UseSingleObjectParameterDeserialization = true)]
        public async Task<object?> ApplyEdit(JsonElement parameters)
        {
            // The parsed edit is applied through the event sink, and the reply's applied flag is
            // whatever that task returns.
            var edit = Lsp.ParseWorkspaceEdit(parameters.GetProperty("edit"));
            return new { applied = await _client._events.ApplyEditAsync(edit) };
        }

        [JsonRpcMethod("workspace/semanticTokens/refresh")]
        public object? SemanticTokensRefresh()
        {
            _client._events.OnSemanticTokensRefresh();
            return null;
        }

        [JsonRpcMethod("workspace/inlayHint/refresh")]
        public object? InlayHintRefresh()
        {
            _client._events.OnInlayHintsRefresh();
            return null;
        }

        /// <summary>
        /// The client does not pull code lenses; the request is answered with <c>null</c> so
        /// the server does not wait on it.
        /// </summary>
        [JsonRpcMethod("workspace/codeLens/refresh")]
        public object? CodeLensRefresh() => null;

        /// <summary>
        /// Sent once the server has finished loading its projects: ends the progress report and
        /// re-requests diagnostics, semantic tokens and inlay hints.
        /// </summary>
        [JsonRpcMethod("workspace/projectInitializationComplete")]
        public void ProjectInitializationComplete()
        {
            // Declared void, so the method is handled as a notification and sends no reply. It
            // closes the progress report and then re-requests diagnostics, semantic tokens and
            // inlay hints in that order.
            _client._events.OnProgress("Projects loaded", null, null, end: true);
            _client._events.OnDiagnosticsRefresh();
            _client._events.OnSemanticTokensRefresh();
            _client._events.OnInlayHintsRefresh();
        }
    }

}
