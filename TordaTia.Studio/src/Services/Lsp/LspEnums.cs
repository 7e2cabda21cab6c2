namespace TordaTia.Studio.Services.Lsp;

/// <summary>LSP's <c>DiagnosticSeverity</c>, cast from the number the server sends.</summary>
internal enum DiagnosticSeverity
{
    Error = 1,
    Warning = 2,
    Information = 3,
    Hint = 4,
}

/// <summary>LSP's <c>TextDocumentSyncKind</c>: how a server wants document changes sent.</summary>
internal enum TextDocumentSyncKind
{
    None = 0,
    Full = 1,
    Incremental = 2,
}

/// <summary>LSP's <c>InlayHintKind</c>; 0 stands for a hint the server gave no kind.</summary>
internal enum LspInlayHintKind
{
    Other = 0,
    Type = 1,
    Parameter = 2,
}

/// <summary>The file-resource operations of a <c>WorkspaceEdit</c>.</summary>
internal enum LspFileOperationKind
{
    Create,
    Rename,
    Delete,
}
