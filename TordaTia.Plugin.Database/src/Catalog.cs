using System.Collections.Concurrent;
using System.Data.Common;

namespace TordaTia.Plugin.Database;

/// <summary>
/// The objects that exist on the connected server, read on demand. The list of objects is read
/// once, on the first request, and the columns of a table are read only when that table is asked
/// for, so a live connection never has to hold more than the analyst has actually looked at.
/// </summary>
internal sealed class LiveCatalog(
    IDatabaseDriver driver, DatabaseConnection connection, string password, string? database) : ISqlCatalog
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly ConcurrentDictionary<string, Task<IReadOnlyList<SqlCatalogColumn>>> columnsRead = new();
    private Task<IReadOnlyList<SqlCatalogEntry>>? objectsRead;

    public string DefaultSchema => DatabasePlatforms.Get(connection.Platform).DefaultSchema;

    public Task<IReadOnlyList<SqlCatalogEntry>> ObjectsAsync(CancellationToken cancellationToken)
    {
        // Keep a failure out of the cache, so the next request reconnects instead of repeating it.
        var pending = objectsRead ??= ReadObjectsAsync();
        // The caller that finds the task already faulted still gets the failure; only the
        // following request starts a new read.
        if (pending.IsFaulted) objectsRead = null;
        // The wait is cancelled for this caller alone; the shared read runs on without a token and
        // stays cached for the others.
        return pending.WaitAsync(cancellationToken);
    }

    private async Task<IReadOnlyList<SqlCatalogEntry>> ReadObjectsAsync()
    {
        // One catalogue query per kind, all over a single connection opened for the whole walk,
        // and under the gate so reads of this catalogue never run side by side.
        await gate.WaitAsync();
        try
        {
            // No caller's token is passed, because one caller cancelling must not fault the task
            // that every waiter shares.
            await using var db = await driver.OpenAsync(connection, password, database, CancellationToken.None);
            var entries = new List<SqlCatalogEntry>();
            foreach (var kind in Kinds)
            {
                foreach (var item in await driver.ObjectsAsync(db, kind, CancellationToken.None))
                {
                    if (kind == CatalogKind.Schema)
                    {
                        entries.Add(new SqlCatalogEntry(SqlEntryKind.Schema, null, item.Name, "schema"));
                        continue;
                    }
                    // Overloaded routines come back with their signature, as in "Schema.Name(a, b)".
                    // The bare name is held separately and the signature goes into the description.
                    var name = item.Name;
                    var open = name.IndexOf('(');
                    // The parentheses stay in the signature, so "calc(a, b)" gives name "calc" and
                    // the description "function(a, b)".
                    var signature = open < 0 ? null : name[open..];
                    if (open >= 0) name = name[..open];
                    // On these platforms the name is never split at a dot: the schema stays null
                    // and the whole name is kept.
                    var dot = connection.Platform is DatabasePlatform.SqlServer or DatabasePlatform.Oracle or DatabasePlatform.Sqlite
                        ? -1
                        : name.IndexOf('.');
                    entries.Add(new SqlCatalogEntry(Entry(item.Kind), dot < 0 ? null : name[..dot],
                        dot < 0 ? name : name[(dot + 1)..], Describe(item.Kind, signature, item.Detail)) { Source = item });
                }
            }
            return entries;
        }
        finally
        {
            gate.Release();
        }
    }

    // Schemas first, then the objects in them.
    private static readonly CatalogKind[] Kinds =
        [CatalogKind.Schema, CatalogKind.Table, CatalogKind.View, CatalogKind.Procedure, CatalogKind.Function];

    private static SqlEntryKind Entry(CatalogKind kind) => kind switch
    {
        CatalogKind.View or CatalogKind.MaterializedView => SqlEntryKind.View,
        CatalogKind.Procedure => SqlEntryKind.Procedure,
        CatalogKind.Function => SqlEntryKind.Function,
        _ => SqlEntryKind.Table
    };

    // One word for the kind; routines also carry their signature and the detail the server gives.
    private static string Describe(CatalogKind kind, string? signature, string? detail) => kind switch
    {
        CatalogKind.MaterializedView => "materialized view",
        CatalogKind.Procedure or CatalogKind.Function =>
            (kind == CatalogKind.Procedure ? "procedure" : "function") + signature +
            (detail is null ? "" : $" ({detail})"),
        _ => kind.ToString().ToLowerInvariant()
    };

    public Task<IReadOnlyList<SqlCatalogColumn>> ColumnsAsync(SqlCatalogEntry table, CancellationToken cancellationToken)
    {
        // Entries that did not come from the server have no object to ask about, so they have no
        // columns.
        if (table.Source is not { } source) return Task.FromResult<IReadOnlyList<SqlCatalogColumn>>([]);
        // Tables are told apart by the server object's Id, so each table's columns are read once
        // until that read fails.
        var pending = columnsRead.GetOrAdd(source.Id, _ => ReadColumnsAsync(source));
        if (pending.IsFaulted) columnsRead.TryRemove(source.Id, out _);
        return pending.WaitAsync(cancellationToken);
    }

    private async Task<IReadOnlyList<SqlCatalogColumn>> ReadColumnsAsync(CatalogObject table)
    {
        // This is the same gate as the object walk, so a catalogue never has two of its
        // connections open at once.
        await gate.WaitAsync();
        try
        {
            await using var db = await driver.OpenAsync(connection, password, database, CancellationToken.None);
            var columns = new List<SqlCatalogColumn>();
            columns.AddRange((await driver.PartsAsync(db, table, CatalogKind.Column, CancellationToken.None))
                .Select(c => new SqlCatalogColumn(c.Name, c.Detail)));
            return columns;
        }
        finally
        {
            gate.Release();
        }
    }
}

/// <summary>Live catalogues cached per connection and default database.</summary>
internal sealed class LiveCatalogs
{
    private readonly ConcurrentDictionary<string, LiveCatalog> catalogs = new();

    /// <summary>
    /// The newline keeps the connection id and the database name from running together into one
    /// key.
    /// </summary>
    private static string Key(DatabaseConnection connection, string? database) => connection.Id + "\n" + database;

    /// <summary>
    /// The password is used only when the catalogue is first made; later calls get the cached one
    /// whatever password they pass.
    /// </summary>
    public LiveCatalog For(DatabaseConnection connection, string password, string? database)
        => catalogs.GetOrAdd(Key(connection, database), _ =>
            new LiveCatalog(DatabaseDrivers.For(connection.Platform), connection, password, database));

    /// <summary>
    /// Holders of the old catalogue keep it; the next For builds a new one that reads from the
    /// server again.
    /// </summary>
    public void Refresh(DatabaseConnection connection, string? database) => catalogs.TryRemove(Key(connection, database), out _);

    public void RefreshAll() => catalogs.Clear();
}

/// <summary>
/// The objects a project's scripts define: what a connected catalogue would list, read from the
/// project's sources instead of a server. It is what lets a project be worked on without, or
/// outside of, a live connection.
/// </summary>
internal sealed class ProjectCatalog : ISqlCatalog
{
    /// <summary>
    /// The schema built for each project is cached against the project's own path, so opening
    /// catalogues again does not rebuild it every time. The stamp is the path and write time of every
    /// build file but the one on screen, and the document being edited is built on its own over that.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Stamp, IReadOnlyList<SqlObject> Objects)> Saved =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A catalogue of the project as its sources stand. <paramref name="documentPath"/> is the script
    /// on screen, whose unsaved text replaces what is saved on disk for that one file.
    /// </summary>
    public static ProjectCatalog Read(SqlProject project, string? documentPath, string text)
    {
        // The document on screen is matched by full path, ignoring case, so saving it never
        // changes the stamp.
        var files = project.BuildFiles()
            .Where(f => documentPath is null || !string.Equals(f, Path.GetFullPath(documentPath), StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Adding, removing or rewriting any other build file changes the stamp and forces a
        // rebuild.
        var stamp = string.Join("|", files.Select(f => $"{f}:{File.GetLastWriteTimeUtc(f).Ticks}"));

        if (!Saved.TryGetValue(project.Path, out var saved) || saved.Stamp != stamp)
        {
            var builder = new SchemaBuilder(project);
            foreach (var file in files)
            {
                // Unreadable files are skipped and the schema is built from the rest; any other
                // exception goes to the caller.
                try { builder.AddFile(file); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
            saved = (stamp, builder.Check().Objects);
            Saved[project.Path] = saved;
        }

        if (documentPath is null) return new ProjectCatalog(project, saved.Objects);

        // The document is built apart on every call and never cached. Its objects are added, not
        // merged, so one also defined in a saved file appears twice.
        var live = new SchemaBuilder(project);
        live.AddScript(Path.GetFullPath(documentPath), text);
        return new ProjectCatalog(project, [.. saved.Objects, .. live.Check().Objects]);
    }

    private readonly SqlProject project;
    private readonly IReadOnlyList<SqlObject> objects;

    public ProjectCatalog(SqlProject project, IReadOnlyList<SqlObject> objects)
    {
        this.project = project;
        this.objects = objects;
    }

    public string DefaultSchema => project.PlatformInfo.DefaultSchema;

    public Task<IReadOnlyList<SqlCatalogEntry>> ObjectsAsync(CancellationToken cancellationToken)
    {
        var entries = new List<SqlCatalogEntry>();
        foreach (var o in objects)
        {
            var kind = o.Kind switch
            {
                SqlObjectKind.Schema => SqlEntryKind.Schema,
                SqlObjectKind.Table => SqlEntryKind.Table,
                SqlObjectKind.View => SqlEntryKind.View,
                SqlObjectKind.Procedure => SqlEntryKind.Procedure,
                SqlObjectKind.Function => SqlEntryKind.Function,
                _ => (SqlEntryKind?)null
            };
            if (kind is not { } entryKind) continue;

            var detail = $"{o.Kind.ToString().ToLowerInvariant()} in {o.File}";
            // Objects with no schema of their own are listed under the platform's default schema.
            entries.Add(new SqlCatalogEntry(entryKind, o.Schema ?? DefaultSchema, o.Name, detail)
            {
                Columns = o.Columns?.Select(c => new SqlCatalogColumn(c.Name, $"{c.Type.ToLowerInvariant()}, {(c.Nullable ? "null" : "not null")}")).ToList()
            });
        }
        return Task.FromResult<IReadOnlyList<SqlCatalogEntry>>(entries);
    }

    public Task<IReadOnlyList<SqlCatalogColumn>> ColumnsAsync(SqlCatalogEntry table, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<SqlCatalogColumn>>(table.Columns ?? []);
}
