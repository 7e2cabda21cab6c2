using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia.Threading;

namespace TordaTia.Studio.Services.Lsp;

internal partial class LanguageServerManager
{
    /// <summary>
    /// Shuts down every server and starts again the ones the open documents and the workspace need, including
    /// the ones that were unavailable.
    /// </summary>
    public async Task RestartAsync(IEnumerable<EditorDocument> openDocuments)
    {
        // Copied before shutdown so the documents to reopen are fixed, whatever the shutdown
        // changes.
        var documents = openDocuments.ToList();
        await ShutdownAsync();
        // Cleared after shutdown, so failed servers are tried again by the Track calls below.
        _unavailable.Clear();
        foreach (var document in documents)
        {
            Track(document);
        }
        await StartWorkspaceServersAsync();
    }

    /// <summary>Stops every language server (used on app shutdown).</summary>
    public async Task ShutdownAsync()
    {
        foreach (var document in _documents.Keys.ToList())
        {
            Untrack(document);
        }
        var sessions = _sessions.Values.ToList();
        _sessions.Clear();
        foreach (var session in sessions)
        {
            // Set before the clients are disposed, so the exits this causes and any posted
            // diagnostics are ignored.
            session.Stopping = true;
            session.StopWorkspacePulls();
        }
        await Task.WhenAll(sessions.Where(s => s.Client != null).Select(s => s.Client!.DisposeAsync().AsTask()));
        // Runs after disposal, so no pull can add diagnostics back afterwards.
        RemoveDiagnostics(_ => true);
    }

    /// <summary>Raised when a server says a document's semantic tokens should be asked for again.</summary>
    public event Action<EditorDocument>? SemanticTokensStale;
}
