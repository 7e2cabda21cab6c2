using System.Collections.Concurrent;
using System.Text.Json;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using Avalonia.Threading;
using StreamJsonRpc;

namespace TordaTia.Studio.Services.Lsp;

internal partial class LanguageServerManager
{
    /// <summary>
    /// An editor closed: every server it was open in is told, and the document's pulled diagnostics are dropped.
    /// </summary>
    public void Untrack(EditorDocument document)
    {
        // Removed first, so OpenAsync and diagnostic pulls still in flight see the tracking as no
        // longer current.
        if (!_documents.Remove(document, out var trackings))
        {
            return;
        }
        foreach (var tracked in trackings)
        {
            // No further edits are queued for this tracking.
            document.Editor.Document.Changing -= tracked.OnChanging;
            tracked.PullCancellation?.Cancel();
            // didClose is sent only to a server that actually received didOpen.
            if (tracked.IsOpen && tracked.Session.Client is { } client)
                _ = SendSafelyAsync(client.NotifyAsync("textDocument/didClose",
                    new { textDocument = new { uri = tracked.Uri } }));
            // The file's own diagnostics are discarded with its document. A server's workspace diagnostics are a
            // report of the whole workspace rather than of an open document, so that report survives the file's
            // close; the next open, or a workspace pull, replaces its entry for the file.
            RemoveDiagnostics(key => key.Session == tracked.Session && key.Kind == DiagnosticKind.Document, tracked.Path);
            // Woken so the workspace report can cover the closed file again without waiting out
            // the interval.
            tracked.Session.WakeWorkspacePulls();
        }
    }

    /// <summary>An editor saved: every server it was open in is told.</summary>
    public void NotifySaved(EditorDocument document)
    {
        if (!_documents.TryGetValue(document, out var trackings))
        {
            return;
        }
        foreach (var tracked in trackings)
        {
            if (tracked.IsOpen && tracked.Session.Client is { } client)
            {
                _ = SendSafelyAsync(client.NotifyAsync("textDocument/didSave",
                    new { textDocument = new { uri = tracked.Uri } }));
                // A save is one of the events workspace diagnostics are pulled after.
                tracked.Session.WakeWorkspacePulls();
            }
        }
    }

    /// <summary>Opens a document under its server once the server is ready, and pulls its diagnostics.</summary>
    private async Task OpenAsync(TrackedDocument tracked)
    {
        // Waits for startup. It stops if the server failed, or if the document was untracked or
        // the session replaced meanwhile.
        if (await tracked.Session.Ready is not { } client || !IsCurrent(tracked))
        {
            return;
        }
        // Marked open before sending. Edits made from here on are queued as didChange with version
        // 2 onward, on top of the text captured next.
        tracked.IsOpen = true;
        tracked.Version = 1;
        var text = tracked.Document.Text;
        await SendSafelyAsync(client.NotifyAsync("textDocument/didOpen", new
        {
            textDocument = new { uri = tracked.Uri, languageId = tracked.LanguageId, version = tracked.Version, text },
        }));
        // A document fetched from a server gets no diagnostics pull when it opens.
        if (!tracked.IsServerDocument)
        {
            RequestDiagnosticsSoon(tracked);
        }
    }

    /// <summary>Called when an editor's document is about to change.</summary>
    private void OnChanging(TrackedDocument tracked, DocumentChangeEventArgs e)
    {
        // A tracking not yet opened skips the edit, since didOpen will carry the whole text; a
        // server with sync None gets nothing.
        if (!tracked.IsOpen || tracked.Session.Client is not { } client || client.SyncKind == TextDocumentSyncKind.None)
        {
            return;
        }
        // With full sync the whole text is sent at the flush, so the edit itself need not be kept.
        if (client.SyncKind == TextDocumentSyncKind.Full)
        {
            tracked.NeedsFullText = true;
        }
        else
        {
            // Changing fires before the edit, so the range is against the text just before it, as
            // incremental sync needs. Deleting 3 characters at offset 10 of the first line sends
            // (0,10)–(0,13) with empty text.
            var text = tracked.Document.Editor.Document;
            tracked.PendingChanges.Add(new
            {
                range = new
                {
                    start = Lsp.ToLsp(Lsp.PositionAt(text, e.Offset)),
                    end = Lsp.ToLsp(Lsp.PositionAt(text, e.Offset + e.RemovalLength)),
                },
                text = e.InsertedText.Text,
            });
        }
        if (!tracked.FlushScheduled)
        {
            tracked.FlushScheduled = true;
            // Posted so it runs after the current edit has been applied to the document.
            _ui.Post(() => FlushAsync(tracked));
        }
    }

    /// <summary>Sends a document's pending changes to its language server. Must run on the UI thread.</summary>
    private async Task FlushAsync(TrackedDocument tracked)
    {
        // Cleared first, so an edit made during the send below schedules a new flush.
        tracked.FlushScheduled = false;
        if (tracked.Session.Client is not { } client || (!tracked.NeedsFullText && tracked.PendingChanges.Count == 0))
        {
            return;
        }
        var contentChanges = tracked.NeedsFullText
            ? new object[] { new { text = tracked.Document.Text } }
            : tracked.PendingChanges.ToArray();
        // Cleared before the send is awaited, so edits made meanwhile are neither lost nor sent
        // twice.
        tracked.PendingChanges.Clear();
        tracked.NeedsFullText = false;
        // One version per didChange: the first flush after opening sends version 2.
        tracked.Version++;
        await SendSafelyAsync(client.NotifyAsync("textDocument/didChange",
            new { textDocument = new { uri = tracked.Uri, version = tracked.Version }, contentChanges }));
        RequestDiagnosticsSoon(tracked);
    }

    /// <summary>
    /// Pulls a document's diagnostics after a pause, once for each source of the server that covers its
    /// language. A change cancels the pulls not yet finished from before, so a slower earlier pull cannot
    /// replace the answer to a newer one.
    /// </summary>
    private void RequestDiagnosticsSoon(TrackedDocument tracked)
    {
        if (tracked.Session.Client is not { } client)
        {
            return;
        }
        // Only sources covering the language, one pull per identifier.
        var sources = client.DiagnosticSources
            .Where(s => s.Covers(tracked.LanguageId)).DistinctBy(s => s.Identifier).ToList();
        if (sources.Count == 0)
        {
            return;
        }
        // Cancels the previous pulls, including those still waiting out the pause.
        tracked.PullCancellation?.Cancel();
        var cancellation = tracked.PullCancellation = new CancellationTokenSource();
        foreach (var source in sources)
        {
            _ = PullDiagnosticsAsync(tracked, client, source, cancellation.Token);
        }
    }

    private async Task PullDiagnosticsAsync(TrackedDocument tracked, LspClient client, LspDiagnosticSource source,
        CancellationToken cancellationToken)
    {
        try
        {
            // Changes less than 400 ms apart cancel this wait, so a typing burst ends in one pull.
            await Task.Delay(PullDelay, cancellationToken);
            var report = await client.RequestAsync("textDocument/diagnostic",
                new { identifier = source.Identifier, textDocument = new { uri = tracked.Uri } }, cancellationToken);
            // The answer is dropped if a newer change or an untrack came in while the server was
            // answering.
            if (cancellationToken.IsCancellationRequested || !IsCurrent(tracked))
            {
                return;
            }
            // Only a full report is applied; no result id is sent, so the server answers each pull in full.
            if (report.ValueKind == JsonValueKind.Object && report.TryGetProperty("kind", out var kind)
                && kind.GetString() == "full")
            {
                SetDiagnostics(tracked.Path, new(tracked.Session, DiagnosticKind.Document, source.Identifier),
                    Lsp.ParseDiagnostics(report.GetProperty("items")));
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or RemoteInvocationException
                                        or ConnectionLostException or ObjectDisposedException)
        {
            // A newer change replaced this pull, the server declined, or the server went away.
        }
    }

    /// <summary>
    /// Follows the diagnostic sources a server now offers: the open documents are pulled again, a workspace
    /// pull is started for each new workspace source, and the pulls of withdrawn sources are stopped with
    /// their diagnostics.
    /// </summary>
    private void SyncDiagnosticSources(Session session)
    {
        if (session.Client is not { } client || session.Stopping)
        {
            return;
        }
        var sources = client.DiagnosticSources;
        // Document reports are cleared because the sources changed; the open documents are pulled
        // again just below.
        RemoveDiagnostics(key => key.Session == session && key.Kind == DiagnosticKind.Document);
        foreach (var tracked in AllTracked.Where(t => t.Session == session && t.IsOpen))
        {
            RequestDiagnosticsSoon(tracked);
        }
        // A null identifier is stored as "", since dictionary keys cannot be null; it is turned
        // back into null when the pull starts.
        var wanted = sources.Where(s => s.WorkspaceDiagnostics).Select(s => s.Identifier ?? "").ToHashSet();
        // Copied, because withdrawn pulls are removed inside the loop.
        foreach (var (identifier, cancellation) in session.WorkspacePulls.Where(p => !wanted.Contains(p.Key)).ToList())
        {
            cancellation.Cancel();
            session.WorkspacePulls.Remove(identifier);
            RemoveDiagnostics(key => key.Session == session && key.Kind == DiagnosticKind.Workspace
                && (key.Identifier ?? "") == identifier);
        }
        foreach (var identifier in wanted.Where(id => !session.WorkspacePulls.ContainsKey(id)))
        {
            var cancellation = new CancellationTokenSource();
            session.WorkspacePulls[identifier] = cancellation;
            _ = PullWorkspaceDiagnosticsAsync(session, client, identifier.Length == 0 ? null : identifier, cancellation.Token);
        }
    }

    /// <summary>
    /// Pulls one workspace source again and again, sending the result ids it was given and applying partial
    /// results as they arrive, waiting between pulls for the interval or a wake signal — cancelled when the
    /// server goes away or the source is withdrawn.
    /// </summary>
    private async Task PullWorkspaceDiagnosticsAsync(Session session, LspClient client, string? identifier,
        CancellationToken cancellationToken)
    {
        // Result ids live only as long as this loop, so a restarted pull starts without them.
        var resultIds = new Dictionary<string, string>(StringComparer.Ordinal);
        var key = new DiagnosticSourceKey(session, DiagnosticKind.Workspace, identifier);
        IDisposable? partials = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Taken before the pull is asked, so a signal during it still ends the wait after it.
                var wake = session.WorkspaceWake;
                // A fresh token per pull keeps an earlier pull's partial results out of this one.
                var token = Guid.NewGuid().ToString("N");
                partials?.Dispose();
                // Partial results arrive through a callback, so they are posted to the UI thread.
                partials = client.OnPartialResult(token, partialResult => _ui.Post(() => ApplyReport(partialResult)));
                try
                {
                    var report = await client.RequestAsync("workspace/diagnostic", new
                    {
                        identifier,
                        previousResultIds = resultIds.Select(r => new { uri = r.Key, value = r.Value }).ToArray(),
                        // The token the partial results of this pull arrive under.
                        partialResultToken = token,
                    }, cancellationToken);
                    ApplyReport(report);
                }
                catch (Exception ex) when (ex is OperationCanceledException or ConnectionLostException or ObjectDisposedException)
                {
                    return;
                }
                catch (RemoteInvocationException)
                {
                    // An error in one pull does not end the loop; waiting and asking again is how a server that
                    // was temporarily unable to answer catches up.
                }
                void ApplyReport(JsonElement report)
                {
                    // A partial result can arrive after the pull was cancelled.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    foreach (var document in Lsp.ParseWorkspaceDiagnostics(report))
                    {
                        if (document.ResultId is { } resultId)
                        {
                            // The result id is sent back in the next pull, so the server can skip
                            // files that have not changed.
                            resultIds[document.Uri] = resultId;
                        }
                        if (document.Diagnostics is { } diagnostics)
                        {
                            // An empty list clears this source's entry for the file; a document
                            // without a diagnostics list changes nothing.
                            SetDiagnostics(document.Path!, key, diagnostics.Count > 0 ? diagnostics : null);
                        }
                    }
                }
                // However the pull ended, wait for a signal or the interval before asking again.
                try
                {
                    // A cancelled delay only finishes this wait; the loop condition then ends the
                    // loop.
                    await Task.WhenAny(Task.Delay(WorkspacePullInterval, cancellationToken), wake);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
        finally
        {
            // The partial-result subscription is released however the loop ends.
            partials?.Dispose();
        }
    }

    /// <summary>
    /// Replaces one source's diagnostics for one file — null clears just that source's — and updates the
    /// merged diagnostics of the file.
    /// </summary>
    private void SetDiagnostics(string path, DiagnosticSourceKey source, IReadOnlyList<LspDiagnostic>? diagnostics)
    {
        if (!_bySource.TryGetValue(path, out var sources))
        {
            // Clearing a file with no entries has nothing to do.
            if (diagnostics == null)
            {
                return;
            }
            _bySource[path] = sources = [];
        }
        if (diagnostics == null)
        {
            sources.Remove(source);
        }
        else
        {
            sources[source] = diagnostics;
        }
        if (sources.Count == 0)
        {
            // The last source gone removes the file, so _bySource never holds an empty map.
            _bySource.Remove(path);
        }
        UpdateMerged(path);
    }

    /// <summary>Clears every source's diagnostics that match, for one file — or, with no path, for all.</summary>
    private void RemoveDiagnostics(Func<DiagnosticSourceKey, bool> predicate, string? path = null)
    {
        // Keys are copied because files can be removed inside the loop.
        foreach (var file in path == null ? _bySource.Keys.ToArray() : _bySource.ContainsKey(path) ? [path] : [])
        {
            var sources = _bySource[file];
            foreach (var source in sources.Keys.Where(predicate).ToList())
            {
                sources.Remove(source);
            }
            if (sources.Count == 0)
            {
                _bySource.Remove(file);
            }
            UpdateMerged(file);
        }
    }

    /// <summary>
    /// Merges a file's sources: a session's workspace report is left out while it has a pulled report of the
    /// open document.
    /// </summary>
    private void UpdateMerged(string path)
    {
        var merged = Array.Empty<LspDiagnostic>() as IReadOnlyList<LspDiagnostic>;
        if (_bySource.TryGetValue(path, out var sources))
        {
            // Sessions that have any document pull of this file; their workspace reports are left
            // out below.
            var withOpenDocument = sources.Keys.Where(k => k.Kind == DiagnosticKind.Document).Select(k => k.Session).ToHashSet();
            merged = sources.Where(s => s.Key.Kind != DiagnosticKind.Workspace || !withOpenDocument.Contains(s.Key.Session))
                .SelectMany(s => s.Value).ToList();
        }
        var previous = _diagnostics.GetValueOrDefault(path) ?? Array.Empty<LspDiagnostic>();
        // A merge that matches the previous one raises no event.
        if (merged.SequenceEqual(previous))
        {
            return;
        }
        if (merged.Count == 0)
        {
            // An empty result is not stored, so DiagnosticsFor falls back to an empty list.
            _diagnostics.Remove(path);
        }
        else
        {
            _diagnostics[path] = merged;
        }
        DiagnosticsChanged?.Invoke(path);
    }

    /// <summary>Raised when the diagnostics for a path change.</summary>
    public event Action<string?>? DiagnosticsChanged;

    /// <summary>
    /// Every file's merged diagnostics, also of files no editor has open.
    /// </summary>
    public IEnumerable<(string Path, LspDiagnostic Diagnostic)> AllDiagnostics =>
        _diagnostics.SelectMany(entry => entry.Value.Select(d => (entry.Key, d)));
}
