using System.Collections.Concurrent;
using System.Text.Json;

namespace TordaTia.Studio.Services.Lsp;

internal partial class LanguageServerManager
{
    /// <summary>The three sources of diagnostics the app asks a server for.</summary>
    private enum DiagnosticKind { Push, Document, Workspace }

    /// <summary>One source's diagnostics for one document.</summary>
    private readonly record struct DiagnosticSourceKey(Session Session, DiagnosticKind Kind, string? Identifier);
}
