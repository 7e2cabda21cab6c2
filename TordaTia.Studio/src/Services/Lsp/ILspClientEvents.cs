namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// What an <see cref="LspClient"/> hands on from its server: published diagnostics, refresh
/// requests, progress, log lines, workspace settings and edits, and the server's exit.
/// Notifications arrive off the UI thread.
/// </summary>
internal interface ILspClientEvents
{
    void OnDiagnostics(string path, IReadOnlyList<LspDiagnostic> diagnostics);
    void OnDiagnosticsRefresh();
    void OnSemanticTokensRefresh();
    void OnInlayHintsRefresh();
    void OnDiagnosticSourcesChanged();
    /// <summary>The value of one <c>workspace/configuration</c> section; null for the whole.</summary>
    object? GetConfiguration(string? section);
    void OnProgress(string? title, string? message, int? percentage, bool end);
    void OnLog(string message);
    /// <summary>A <c>workspace/applyEdit</c>; true when it was applied.</summary>
    Task<bool> ApplyEditAsync(LspWorkspaceEdit edit);
    void OnExited();
}
