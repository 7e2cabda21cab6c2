using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using TordaTia.Studio;
using TordaTia.Sdk;
using RiverBirch;
using StreamJsonRpc;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// Runs the registered language servers: spawns them when a matching document opens, keeps their views of the
/// documents in sync as the editors change, and turns the answers to diagnostics, hovers, definitions, and
/// completion requests into the editor's own tools. Servers can be stopped and started again from the Tools menu.
/// </summary>
internal sealed partial class LanguageServerManager : TordaTia.Sdk.ILanguageServerRegistry
{
    /// <summary>
    /// Replaced on every signal to the shell's UI thread; all the dictionaries below are only
    /// touched from code posted there or from UI-thread callers.
    /// </summary>
    private readonly IOutputService _output;
    private readonly IShell _shell;
    private readonly IUiThread _ui;
    private readonly Func<string?> _workspaceRoot;
    private readonly Func<LanguageServerLaunch, string, ILspClientEvents, LspClient> _startClient;
    private readonly List<LanguageServerDefinition> _definitions = [];
    private readonly Dictionary<(string DefinitionId, string Root), Session> _sessions = [];
    private readonly Dictionary<EditorDocument, List<TrackedDocument>> _documents = [];
    /// <summary>
    /// Per file, each source's latest diagnostics. On Windows and macOS a path differing only in
    /// case shares one entry.
    /// </summary>
    private readonly Dictionary<string, Dictionary<DiagnosticSourceKey, IReadOnlyList<LspDiagnostic>>> _bySource = new(PathComparer);
    /// <summary>
    /// The merged view of _bySource, rebuilt by UpdateMerged. It never holds an empty list: a file
    /// with nothing left is removed.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<LspDiagnostic>> _diagnostics = new(PathComparer);
    /// <summary>
    /// Definition ids whose start failed. Track and StartWorkspaceServersAsync skip them until
    /// RestartAsync clears the set.
    /// </summary>
    private readonly HashSet<string> _unavailable = new(StringComparer.Ordinal);

    /// <summary>The outlines of files opened under a server only for the answer, by their modification time.</summary>
    private readonly ConcurrentDictionary<(Session Session, string Path), (DateTime Modified, List<LspDocumentSymbol>? Symbols)> _openedForSymbols = new();

    /// <summary>The pause after a change, before a document's diagnostics are pulled.</summary>
    private static readonly TimeSpan PullDelay = TimeSpan.FromMilliseconds(400);
    /// <summary>How often a workspace-diagnostics pull runs when nothing wakes it earlier.</summary>
    private static readonly TimeSpan WorkspacePullInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Case-insensitive on Windows and macOS, ordinal elsewhere.
    /// </summary>
    private static StringComparer PathComparer =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private const string PaneName = "Language Servers";

    public LanguageServerManager(
        IOutputService output, IShell shell, Func<string?> workspaceRoot,
        Func<LanguageServerLaunch, string, ILspClientEvents, LspClient>? startClient = null)
    {
        _output = output;
        _shell = shell;
        _ui = shell.Ui.Thread;
        _workspaceRoot = workspaceRoot;
        _startClient = startClient ?? LspClient.Start;
    }

    /// <summary>The servers registered by extensions.</summary>
    public IReadOnlyList<LanguageServerDefinition> Definitions => _definitions;

    /// <inheritdoc />
    public void Register(LanguageServerDefinition server)
    {
        // Ids are compared ordinally; a duplicate throws and the earlier registration stays.
        if (_definitions.Any(d => d.Id == server.Id))
            throw new InvalidOperationException($"A language server with id '{server.Id}' is already registered.");
        _definitions.Add(server);
    }

    /// <inheritdoc />
    public void Unregister(string id) => _definitions.RemoveAll(d => d.Id == id);

    /// <summary>
    /// Everything the app watches about one server. <see cref="Ready"/> completes when the server is
    /// initialized, or with null if it could not be started; <see cref="Client"/> is set then and never
    /// cleared, so it can be asked whether the server opted in to anything.
    /// </summary>
    private sealed class Session(LanguageServerManager manager, LanguageServerDefinition definition, string root,
        LanguageServerLaunch launch) : ILspClientEvents
    {
        public LanguageServerManager Manager { get; } = manager;
        private RiverBirch.IUiThread Ui => Manager._ui;
        public LanguageServerDefinition Definition { get; } = definition;
        public string Root { get; } = root;
        /// <summary>The settings the server was launched with, served again when it asks for them.</summary>
        private LanguageServerLaunch _launch = launch;
        /// <summary>
        /// Starts as an already-completed null task, so awaiting a session before StartAsync is
        /// attached never blocks.
        /// </summary>
        public Task<LspClient?> Ready { get; set; } = Task.FromResult<LspClient?>(null);
        /// <summary>
        /// Set only after initialize and any settings push succeed. Until then OnChanging, ReadyFor
        /// and flushes treat the server as absent.
        /// </summary>
        public LspClient? Client { get; set; }
        public bool Stopping { get; set; }

        /// <summary>The running workspace-diagnostics pulls, by source identifier, cancelled when the server goes away.</summary>
        public Dictionary<string, CancellationTokenSource> WorkspacePulls { get; } = [];

        /// <summary>
        /// Completed when a workspace pull should run again at once instead of waiting out the poll interval.
        /// Replaced on every signal; the pull waiting on the old one wakes then.
        /// </summary>
        private TaskCompletionSource _workspaceWake = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task WorkspaceWake => _workspaceWake.Task;

        /// <summary>
        /// The new source is installed before the old one completes. A pull that reads
        /// WorkspaceWake after this signal therefore waits on the fresh one. Asynchronous
        /// continuations keep the woken pull from running inside the caller.
        /// </summary>
        public void WakeWorkspacePulls() =>
            Interlocked.Exchange(ref _workspaceWake, new(TaskCreationOptions.RunContinuationsAsynchronously))
                .TrySetResult();

        public void StopWorkspacePulls()
        {
            // Clearing lets SyncDiagnosticSources start fresh pulls if the session is ever synced
            // again.
            foreach (var pull in WorkspacePulls.Values)
                pull.Cancel();
            WorkspacePulls.Clear();
        }

        /// <summary>
        /// Arrives off the UI thread and is posted there. Notifications landing after exit or
        /// shutdown are dropped by the Stopping check. An empty list is passed as null so the push
        /// entry is removed rather than stored empty.
        /// </summary>
        public void OnDiagnostics(string path, IReadOnlyList<LspDiagnostic> diagnostics) =>
            Ui.Post(() => { if (!Stopping) Manager.SetDiagnostics(path, new(this, DiagnosticKind.Push, null), diagnostics.Count > 0 ? diagnostics : null); });

        public void OnDiagnosticsRefresh() => Ui.Post(() =>
        {
            // The server asked for new diagnostics: every open document is pulled again and the
            // workspace pulls skip their wait.
            foreach (var tracked in Manager.AllTracked.Where(t => t.Session == this && t.IsOpen))
                Manager.RequestDiagnosticsSoon(tracked);
            WakeWorkspacePulls();
        });

        public void OnSemanticTokensRefresh() => Ui.Post(() =>
        {
            // Copied first, since a handler may track or untrack documents while this runs.
            foreach (var tracked in Manager.AllTracked.Where(t => t.Session == this && t.IsOpen).ToList())
                Manager.SemanticTokensStale?.Invoke(tracked.Document);
        });

        public void OnInlayHintsRefresh() => Ui.Post(() =>
        {
            foreach (var tracked in Manager.AllTracked.Where(t => t.Session == this && t.IsOpen).ToList())
                Manager.InlayHintsStale?.Invoke(tracked.Document);
        });

        public void OnDiagnosticSourcesChanged() => Ui.Post(() => Manager.SyncDiagnosticSources(this));

        /// <summary>A setting the server asked for through <c>workspace/configuration</c>.</summary>
        public object? GetConfiguration(string? section) =>
            Lsp.ResolveSetting(_launch.Settings, section);

        public void OnProgress(string? title, string? message, int? percentage, bool done)
        {
            // For example title "Indexing", no message and 40 give "Name: Indexing 40%…". When
            // done, it is the title, else the message, else "ready".
            var text = done
                ? $"{Definition.DisplayName}: {title ?? message ?? "ready"}"
                : $"{Definition.DisplayName}: {string.Join(" ", new[] { title, message, percentage is { } p ? $"{p}%" : null }.Where(s => !string.IsNullOrEmpty(s)))}…";
            Manager._shell.SetStatus(text);
        }

        public void OnLog(string message) =>
            Manager._output.GetPane(PaneName).WriteLine($"[{Definition.DisplayName}] {message}");

        /// <summary>
        /// Runs the applier on the UI thread; without one the edit is reported as not applied.
        /// </summary>
        public Task<bool> ApplyEditAsync(LspWorkspaceEdit edit) =>
            Ui.InvokeAsync(() => Manager.EditApplier?.Invoke(edit) ?? Task.FromResult(false));

        public void OnExited() => Ui.Post(() =>
        {
            // A session already stopped by ShutdownAsync, or a second exit report, does nothing.
            if (Stopping) return;
            Stopping = true;
            Manager._output.GetPane(PaneName).WriteLine(
                $"{Definition.DisplayName} stopped. Use Tools › Restart Language Servers to start it again.");
            Manager._shell.SetStatus($"{Definition.DisplayName} stopped");
            // With the session gone, the next Track for this root starts a new one through
            // EnsureSession.
            Manager._sessions.Remove((Definition.Id, Root));
            StopWorkspacePulls();
            // Copied, because the loop removes entries from _documents.
            foreach (var tracked in Manager.AllTracked.Where(t => t.Session == this).ToList())
            {
                var openings = Manager._documents[tracked.Document];
                openings.Remove(tracked);
                // The document's entry goes with its last tracking, so IsTracked turns false and
                // no empty list is ever stored.
                if (openings.Count == 0) Manager._documents.Remove(tracked.Document);
                tracked.Document.Editor.Document.Changing -= tracked.OnChanging;
            }
            // Every kind of diagnostic from this session, for every file.
            Manager.RemoveDiagnostics(key => key.Session == this);
        });
    }

    /// <summary>One open document's tracking for one server.</summary>
    private sealed class TrackedDocument(EditorDocument document, Session session, string path, string uri, string languageId)
    {
        public EditorDocument Document { get; } = document;
        public Session Session { get; } = session;
        /// <summary>The file the document is for, or the source URI when the document came from a server.</summary>
        public string Path { get; } = path;
        /// <summary>The URI the server knows the document by.</summary>
        public string Uri { get; } = uri;
        /// <summary>Whether the document was taken from a language server rather than read from a file.</summary>
        public bool IsServerDocument => Document.FilePath == null;
        public string LanguageId { get; } = languageId;
        /// <summary>
        /// Set to 1 by didOpen and raised by one for each didChange.
        /// </summary>
        public int Version { get; set; }
        public bool IsOpen { get; set; }
        /// <summary>Whether the next change sent is the whole text rather than the pending edits.</summary>
        public bool NeedsFullText { get; set; }
        /// <summary>
        /// At most one flush is posted at a time; several edits in one UI turn share it.
        /// </summary>
        public bool FlushScheduled { get; set; }
        /// <summary>
        /// Incremental edits in the order they happened, each ranged against the text just before
        /// it.
        /// </summary>
        public List<object> PendingChanges { get; } = [];

        /// <summary>
        /// Cancelled and replaced when the document changes, so an older pull of diagnostics stops as soon as a
        /// newer one starts.
        /// </summary>
        public CancellationTokenSource? PullCancellation { get; set; }

        /// <summary>
        /// One delegate per tracking, so Untrack and OnExited can unsubscribe exactly this handler.
        /// </summary>
        public void OnChanging(object? sender, DocumentChangeEventArgs e) => Session.Manager.OnChanging(this, e);
    }

    public IReadOnlyList<LspDiagnostic> DiagnosticsFor(string? path) =>
        path != null && _diagnostics.TryGetValue(path, out var items) ? items : [];

    /// <summary>The characters that make the server offer completions, for the caller to start an automatic session on.</summary>
    public IReadOnlyList<string> CompletionTriggers(EditorDocument document) =>
        ReadyFor(document, "completionProvider")?.Session.Client?.CompletionTriggerCharacters ?? [];

    /// <summary>Whether language servers work on <paramref name="document"/>.</summary>
    public bool IsTracked(EditorDocument document) => _documents.ContainsKey(document);

    private IEnumerable<TrackedDocument> AllTracked => _documents.Values.SelectMany(t => t);

    /// <summary>
    /// False once the tracking has been untracked, the session exited or a restart ran. Late opens
    /// and pulls use it to drop their results.
    /// </summary>
    private bool IsCurrent(TrackedDocument tracked) =>
        _documents.TryGetValue(tracked.Document, out var trackings) && trackings.Contains(tracked);

    /// <summary>
    /// The first tracking of <paramref name="document"/> whose server is ready, has the document open, and
    /// supports <paramref name="capability"/>; a server still starting up is not chosen.
    /// </summary>
    private TrackedDocument? ReadyFor(EditorDocument document, string capability) =>
        _documents.TryGetValue(document, out var trackings)
            ? trackings.FirstOrDefault(t =>
                t.IsOpen && t.Session.Client is { } client && client.Supports(capability))
            : null;

    /// <summary>
    /// An editor opened: the document is sent to the language servers configured for its language, starting
    /// them for its workspace as needed. A document taken from a server's source goes only to a running
    /// session that serves its scheme.
    /// </summary>
    public void Track(EditorDocument document)
    {
        // A second Track of the same document does nothing, as does a document with no language.
        if (_documents.ContainsKey(document) || document.Language is not { } language)
        {
            return;
        }
        var filePath = document.FilePath;
        // A scheme is looked for only when there is no file path; a file is placed by its root
        // instead.
        var scheme = filePath == null ? document.SourceUri is { } sourceUri ? Lsp.Scheme(sourceUri) : null : null;
        if (filePath == null && scheme == null)
        {
            return;
        }

        // A file opens under the session for its root; a document taken from a source opens under a running
        // session that serves the source's scheme.
        var tracking =
            new List<TrackedDocument>();
        foreach (var definition in _definitions.Where(d =>
            d.LanguageIds.Contains(language.Id) && !_unavailable.Contains(d.Id)))
        {
            // A file may start a server; a source document only joins a session already running.
            var session = filePath != null ? EnsureSession(definition, RootFor(filePath)) : ServingSession(definition, scheme!);
            if (session != null)
            {
                // Path is the file path or, without one, the source URI. Uri is the file's URI or
                // the source URI itself.
                var tracked = new TrackedDocument(document, session, filePath ?? document.SourceUri!,
                    filePath == null ? document.SourceUri! : Lsp.ToUri(filePath), language.Id);
                // Subscribed before the server opens the document. Edits in between are not
                // queued, since OnChanging skips a closed tracking, and didOpen sends the text as
                // it is then.
                document.Editor.Document.Changing += tracked.OnChanging;
                tracking.Add(tracked);
            }
        }
        // Nothing is stored, so the document is not tracked and a later Track can try again.
        if (tracking.Count == 0)
        {
            return;
        }
        // Stored before OpenAsync runs, so its IsCurrent check passes.
        _documents[document] = tracking;
        foreach (var tracked in tracking)
        {
            // Not awaited: each server opens the document whenever its startup completes.
            OpenAsync(tracked);
        }

        DocumentTracked?.Invoke(document);
    }

    /// <summary>
    /// The running session of <paramref name="definition"/> that serves <paramref name="scheme"/>: the open
    /// workspace's one when there is such, otherwise any.
    /// </summary>
    private Session? ServingSession(LanguageServerDefinition definition, string scheme)
    {
        if (!definition.ContentRequests.ContainsKey(scheme))
        {
            return null;
        }
        // The open workspace's session is preferred.
        var workspace = _workspaceRoot();
        if (workspace != null && _sessions.TryGetValue((definition.Id, workspace), out var session))
        {
            return session;
        }
        // Otherwise the first session of this definition found, under any root.
        return _sessions.Values.FirstOrDefault(s => s.Definition.Id == definition.Id);
    }

    /// <summary>Raised once a document has been tracked, so callers waiting on a server having it can act on it.</summary>
    public event Action<EditorDocument>? DocumentTracked;

    /// <summary>
    /// Returns the session for this definition under the root, starting it if it is not running. Null when
    /// the definition gives no launch for the root.
    /// </summary>
    private Session? EnsureSession(LanguageServerDefinition definition, string root)
    {
        // Roots are compared as exact strings in this key.
        if (_sessions.TryGetValue((definition.Id, root), out var existing))
        {
            return existing;
        }
        // A null launch stores nothing, so the definition is asked again on the next document.
        var launch = definition.Launch(root);
        if (launch == null)
        {
            return null;
        }
        var session = new Session(this, definition, root, launch);
        // Stored before the start begins. Other documents and requests find this session instead
        // of starting a second server, and a failure inside StartAsync can remove the entry.
        _sessions[(definition.Id, root)] = session;
        session.Ready = StartAsync(session, launch);
        return session;
    }

    /// <summary>
    /// Starts the servers that should be running for the open workspace, so their diagnostics and indexing
    /// are there before any file is opened in them. A server whose workspace markers are not found is left to
    /// start with the first of its documents instead.
    /// </summary>
    public async Task StartWorkspaceServersAsync()
    {
        if (_workspaceRoot() is not { } root)
        {
            return;
        }
        var candidates = _definitions.Where(d =>
                d.WorkspaceMarkers.Count > 0 && !_unavailable.Contains(d.Id)
                && !_sessions.ContainsKey((d.Id, root)))
            .ToList();
        if (candidates.Count == 0)
        {
            return;
        }
        // The file scan runs off the UI thread.
        var wanted = await Task.Run(() => candidates.Where(d => HasMarker(root, d.WorkspaceMarkers)).ToList());
        // The workspace changed during the scan; its results no longer apply.
        if (_workspaceRoot() != root)
        {
            return;
        }
        foreach (var definition in wanted)
        {
            // A session started by a document during the scan is reused, not duplicated.
            EnsureSession(definition, root);
        }
    }

    private static bool HasMarker(string root, IReadOnlyList<string> patterns)
    {
        // Only a limited depth of subfolders is searched, and unreadable folders are skipped
        // rather than failing the scan.
        var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true };
        try
        {
            // The first matching file ends the search for a pattern.
            return patterns.Any(pattern => Directory.EnumerateFiles(root, pattern, options).Any());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private string RootFor(string path)
    {
        var workspace = _workspaceRoot();
        // The separator is appended so that "/src/app" does not claim "/src/application/x.cs". The
        // prefix is matched case-insensitively on every platform.
        if (workspace != null && path.StartsWith(workspace.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            return workspace;
        }
        // Outside the open folder, the root is the file's own folder.
        return Path.GetDirectoryName(path) ?? workspace ?? Environment.CurrentDirectory;
    }

    private async Task<LspClient?> StartAsync(Session session, LanguageServerLaunch launch)
    {
        var definition = session.Definition;
        var pane = _output.GetPane(PaneName);
        pane.WriteLine($"Starting {definition.DisplayName}: {launch.Command} {string.Join(' ', launch.Arguments)}");
        _shell.SetStatus($"{definition.DisplayName}: starting…");

        LspClient? client = null;
        try
        {
            client = _startClient(launch, session.Root, session);
            // An initialize that takes more than two minutes ends as OperationCanceledException
            // and the server is reported unavailable.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await client.InitializeAsync(session.Root, launch.InitializationOptions, timeout.Token);
            if (launch.PushSettings)
            {
                // Settings are pushed only when the launch asks, and only when there are some.
                if (Lsp.ResolveSetting(launch.Settings, null) is { } pushed)
                {
                    await client.NotifyAsync("workspace/didChangeConfiguration",
                        new { settings = pushed });
                }
            }
            // Only now is the server visible to edits and feature requests.
            session.Client = client;
            // Needs Client set, which is why it comes after the assignment.
            SyncDiagnosticSources(session);
            pane.WriteLine($"{definition.DisplayName} is running for {session.Root}");
            Log.Write($"{definition.Id} capabilities: sync={client.SyncKind} pull={client.UsesPullDiagnostics} triggers=[{string.Join(" ", client.CompletionTriggerCharacters)}] {client.Capabilities.GetRawText()}");
            _shell.SetStatus($"{definition.DisplayName}: ready");
            return client;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException
                                        or OperationCanceledException or RemoteInvocationException
                                        or ConnectionLostException or InvalidOperationException)
        {
            // Later documents will not retry the server until RestartAsync.
            _unavailable.Add(definition.Id);
            // Trackings already made under this session stay, but their Ready gives null, so they
            // never open.
            _sessions.Remove((definition.Id, session.Root));
            // A Win32Exception from starting the process is reported as the command not being
            // found.
            var reason = ex is System.ComponentModel.Win32Exception
                ? $"'{launch.Command}' was not found."
                : ex.Message;
            pane.WriteLine($"{definition.DisplayName} is unavailable: {reason}");
            if (definition.InstallHint is { } hint) pane.WriteLine(hint);
            _shell.SetStatus($"{definition.DisplayName} unavailable: see Output › Language Servers");
            Log.Write($"Language server {definition.Id} failed to start: {ex}");
            // A client that was created but failed to initialize is disposed, so its process does
            // not linger.
            if (client != null) await client.DisposeAsync();
            return null;
        }
    }

    /// <summary>
    /// The first tracking of a document whose server, once started, supports the capability and has the
    /// document open. Pending changes are sent first, so an answer matches the text in the editor.
    /// </summary>
    private async Task<TrackedDocument?> PrepareRequestAsync(EditorDocument document, string capability)
    {
        if (!_documents.TryGetValue(document, out var trackings))
        {
            return null;
        }
        // The servers are waited for in the order they were listed; the first that can answer is chosen.
        foreach (var tracked in trackings.ToList())
        {
            // Sessions are awaited in order, so a slow first server delays the answer even when a
            // later one is ready.
            var startup = tracked.Session.Ready;
            if (await startup is { } client && client.Supports(capability) && tracked.IsOpen)
            {
                // Pending edits go first so positions in the request match the server's text.
                await FlushAsync(tracked);
                return tracked;
            }
        }
        return null;
    }

    /// <summary>
    /// The position is taken from the editor's current text; the caller flushes before this.
    /// </summary>
    private static object PositionParams(TrackedDocument tracked, int offset) => new
    {
        textDocument = new { uri = tracked.Uri },
        position = Lsp.ToLsp(Lsp.PositionAt(tracked.Document.Editor.Document, offset)),
    };

    /// <summary>A request, treating a nullish answer and a remote failure as no answer.</summary>
    private static async Task<JsonElement?> RequestAsync(TrackedDocument tracked, string method, object parameters,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await tracked.Session.Client!.RequestAsync(method, parameters, cancellationToken);
            // A null or absent result counts as no answer.
            return result.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : result;
        }
        catch (Exception ex) when (ex is RemoteRpcException or ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only connection loss, disposal and I/O failures are swallowed; any other exception still
    /// reaches the caller.
    /// </summary>
    private static async Task SendSafelyAsync(Task send)
    {
        try
        {
            await send;
        }
        catch (Exception ex) when (ex is ConnectionLostException or ObjectDisposedException or IOException)
        {
        }
    }
}
