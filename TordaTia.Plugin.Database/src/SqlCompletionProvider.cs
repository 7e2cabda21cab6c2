using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Database;

/// <summary>
/// Suggestions for every SQL editor in the workspace. For each request it:
///   1. asks the document's live connection for its catalog and falls back to the
///      owning project's static catalog;
///   2. knows the platform the document targets;
///   3. delegates to <see cref="SqlCompletion.CompleteAsync"/>.
/// </summary>
internal sealed class SqlCompletionProvider : ICompletionProvider
{
    private static readonly TimeSpan CatalogTimeout = TimeSpan.FromSeconds(5);

    private readonly IPluginContext _context;
    private readonly QueryWindows _queries;
    private readonly LiveCatalogs _catalogs;

    public SqlCompletionProvider(IPluginContext context, QueryWindows queries, LiveCatalogs catalogs)
    {
        _context = context;
        _queries = queries;
        _catalogs = catalogs;
        LanguageIds = new[] { "sql" };
        TriggerCharacters = new[] { "." };
    }

    public IReadOnlyList<string> LanguageIds { get; }

    public IReadOnlyList<string> TriggerCharacters { get; }

    public async Task<IReadOnlyList<CompletionItem>> GetCompletionsAsync(
        CompletionRequest request, CancellationToken cancellationToken)
    {
        (DatabasePlatform platform, ISqlCatalog? catalog) = CatalogFor(request.Document, request.Text);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The five-second budget covers the whole first completion call, catalog lookup included,
        // not only the catalog read.
        timeout.CancelAfter(CatalogTimeout);
        // The filter rethrows only when the caller's own token is cancelled; a timeout from the
        // linked source, or any other failure, retries once with no catalog under the caller's
        // token alone. CatalogFor runs before this try, so its exceptions are not covered.
        try
        {
            return await SqlCompletion.CompleteAsync(request.Text, request.Offset, platform, catalog, timeout.Token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The catalog lookup failed or overran its budget; fall back to keyword-only completion.
            return await SqlCompletion.CompleteAsync(request.Text, request.Offset, platform, null, cancellationToken);
        }
    }

    private (DatabasePlatform Platform, ISqlCatalog? Catalog) CatalogFor(IDocument document, string text)
    {
        QueryWindow? window = _queries.For(document);
        // A live query window wins over the owning project's catalog.
        if (window != null)
        {
            return (window.Connection.Platform,
                    _catalogs.For(window.Connection, window.Password, window.Database));
        }

        string? path = document.FilePath;
        if (path != null)
        {
            string? projectPath = DatabaseBuildProvider.OwningProject(path, _context.Workspace.RootPath);
            if (projectPath != null)
            {
                // Only the four exception types below are swallowed; any other propagates to the
                // caller.
                try
                {
                    SqlProject project = SqlProject.Read(projectPath);
                    return (project.Platform, ProjectCatalog.Read(project, path, text));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or XmlException or InvalidDataException)
                {
                    // A broken project still gets keyword completion.
                }
            }
        }

        // ISO platform with no catalog when there is no window, file path, owning project or
        // readable project.
        return (DatabasePlatform.Iso, null);
    }
}
