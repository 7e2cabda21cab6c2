using System.Data.Common;

namespace TordaTia.Plugin.Database;

/// What changes between one database and the next. Everything else in this plugin reads a
/// <see cref="DatabaseSchema"/>, describes a change or compares two;
/// none of it knows which database it is standing on.
internal interface IDatabaseDriver
{
    /// The family this driver speaks.
    DatabasePlatform Platform { get; }

    /// What the dialog fills in when somebody picks this platform.
    int DefaultPort { get; }

    /// The database to look at when the connection card does not name one.
    string DefaultDatabase { get; }

    /// The login name the dialog starts with for this platform.
    string DefaultUser { get; }

    /// Opens a connection to <paramref name="connection"/> and returns it ready to use.
    /// <paramref name="database"/> is the database to open, which may not be the one the card names.
    Task<DbConnection> OpenAsync(DatabaseConnection connection, string? password, string? database, CancellationToken cancellationToken);

    /// <summary>
    /// The server's version text, or null when the driver gets none back; callers must cope with
    /// the null.
    /// </summary>
    Task<string?> ServerVersionAsync(DbConnection connection, CancellationToken cancellationToken);

    /// The databases this server has that <paramref name="connection"/> may open.
    Task<IReadOnlyList<string>> DatabasesAsync(DbConnection connection, CancellationToken cancellationToken);

    /// The objects directly under the database <paramref name="connection"/> is open on, filtered
    /// to <paramref name="kind"/>.
    Task<IReadOnlyList<CatalogObject>> ObjectsAsync(DbConnection connection, CatalogKind kind, CancellationToken cancellationToken);

    /// The objects under <paramref name="owner"/> -- a table's columns and indexes, a type's
    /// constraints.
    Task<IReadOnlyList<CatalogObject>> PartsAsync(DbConnection connection, CatalogObject owner, CatalogKind kind, CancellationToken cancellationToken);

    /// The DDL that creates <paramref name="item"/>. <paramref name="item"/> comes off ObjectsAsync
    /// or PartsAsync. Null when the server will not say.
    Task<string?> ScriptCreateAsync(DbConnection connection, CatalogObject item, CancellationToken cancellationToken);

    /// The statement that drops <paramref name="item"/>. Null for the kinds that cannot be dropped.
    string? ScriptDrop(CatalogObject item);

    /// Watches the connection for the database's own NOTICE/WARNING/INFO traffic and calls
    /// <paramref name="message"/> for each one, in the order it arrives. Disposing detaches.
    IDisposable WatchMessages(DbConnection connection, Action<string> message);

    /// The server's error message broken into fields, for jumping the editor to the right
    /// character rather than parsing the message text again. Null when the error is not a
    /// database error at all.
    QueryError? Describe(Exception error);

    /// SELECT that reads the first <paramref name="count"/> rows of <paramref name="table"/>,
    /// spelling <paramref name="columns"/> rather than relying on which order the server
    /// returns them in.
    string SelectTopRows(CatalogObject table, IReadOnlyList<CatalogObject> columns, int count);

    /// Everything a driver must supply for sync to work, read from the server's own catalogues.
    Task<DatabaseSchema> ReadSchemaAsync(DbConnection connection, CancellationToken cancellationToken);

    /// What changing <paramref name="target"/> into <paramref name="source"/> would take.
    SchemaComparison Compare(DatabaseSchema source, DatabaseSchema target, PublishOptions options);

    /// Every object <paramref name="schema"/> holds, ordered so that what one depends on comes
    /// before it. Used to build a scratch server's schema in the right order.
    IReadOnlyList<ScriptedObject> ScriptObjects(DatabaseSchema schema);

    /// <summary>
    /// Quotes one identifier in this platform's own syntax, so keywords and names with unusual
    /// characters survive in generated SQL.
    /// </summary>
    string QuoteName(string name);

    /// The text syntax a single object's script uses.
    ScriptStyle ScriptStyle { get; }

    /// <summary>
    /// The statement that creates a database called name, written in this platform's dialect.
    /// </summary>
    string ScriptCreateDatabase(string name);

    /// <summary>
    /// The counterpart of ScriptCreateDatabase: the statement that drops a database called name.
    /// </summary>
    string ScriptDropDatabase(string name);

    /// The settings a scratch connection is opened with.
    string ScratchSettings { get; }

    /// Empties the driver's connection pool behind <paramref name="connection"/>.
    void ClearPool(DbConnection connection);

    /// <summary>
    /// The card's own database wins. Only a card that names none (null) falls back to
    /// DefaultDatabase; an empty string is not null and is kept.
    /// </summary>
    string DefaultDatabaseFor(DatabaseConnection connection) => connection.Database ?? DefaultDatabase;

    /// <summary>
    /// The default returns the name unchanged. A driver may override it so one database has one
    /// spelling.
    /// </summary>
    string CanonicalDatabaseName(string name) => name;

    /// Server-side notices and warnings a run leaves behind that no exception carries.
    Task<IReadOnlyList<string>> WarningsAsync(DbConnection connection, CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<string>>([]);

    /// Whether a schema change can be wrapped in a transaction at all.
    bool TransactionalSchemaChanges => true;
}
