using System.Data.Common;
using Microsoft.Data.Sqlite;
using static TordaTia.Plugin.Database.DriverCommon;

namespace TordaTia.Plugin.Database;

/// <summary>
/// SQLite driver on <see cref="SqliteConnection"/>: the "server" is a file. Catalogs are read from
/// <c>sqlite_master</c> and the table-valued pragmas; an object's script is the text SQLite keeps for it.
/// </summary>
internal sealed class SqliteDriver : IDatabaseDriver
{
    /// <summary>SQLite's keywords: a name spelled like one is quoted.</summary>
    public static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "ABORT", "ACTION", "ADD", "AFTER", "ALL", "ALTER", "ALWAYS", "ANALYZE", "AND", "AS", "ASC", "ATTACH", "AUTOINCREMENT",
        "BEFORE", "BEGIN", "BETWEEN", "BY", "CASCADE", "CASE", "CAST", "CHECK", "COLLATE", "COLUMN", "COMMIT", "CONFLICT",
        "CONSTRAINT", "CREATE", "CROSS", "CURRENT", "CURRENT_DATE", "CURRENT_TIME", "CURRENT_TIMESTAMP", "DATABASE", "DEFAULT",
        "DEFERRABLE", "DEFERRED", "DELETE", "DESC", "DETACH", "DISTINCT", "DO", "DROP", "EACH", "ELSE", "END", "ESCAPE",
        "EXCEPT", "EXCLUDE", "EXCLUSIVE", "EXISTS", "EXPLAIN", "FAIL", "FILTER", "FIRST", "FOLLOWING", "FOR", "FOREIGN",
        "FROM", "FULL", "GENERATED", "GLOB", "GROUP", "GROUPS", "HAVING", "IF", "IGNORE", "IMMEDIATE", "IN", "INDEX",
        "INDEXED", "INITIALLY", "INNER", "INSERT", "INSTEAD", "INTERSECT", "INTO", "IS", "ISNULL", "JOIN", "KEY", "LAST",
        "LEFT", "LIKE", "LIMIT", "MATCH", "MATERIALIZED", "NATURAL", "NO", "NOT", "NOTHING", "NOTNULL", "NULL", "NULLS",
        "OF", "OFFSET", "ON", "OR", "ORDER", "OTHERS", "OUTER", "OVER", "PARTITION", "PLAN", "PRAGMA", "PRECEDING",
        "PRIMARY", "QUERY", "RAISE", "RANGE", "RECURSIVE", "REFERENCES", "REGEXP", "REINDEX", "RELEASE", "RENAME",
        "REPLACE", "RESTRICT", "RETURNING", "RIGHT", "ROLLBACK", "ROW", "ROWS", "SAVEPOINT", "SELECT", "SET", "TABLE",
        "TEMP", "TEMPORARY", "THEN", "TIES", "TO", "TRANSACTION", "TRIGGER", "UNBOUNDED", "UNION", "UNIQUE", "UPDATE",
        "USING", "VACUUM", "VALUES", "VIEW", "VIRTUAL", "WHEN", "WHERE", "WINDOW", "WITH", "WITHOUT",
    };

    /// <summary>Tables of the file itself, not SQLite's own.</summary>
    private const string UserObjects = @"name NOT LIKE 'sqlite\_%' ESCAPE '\'";

    public DatabasePlatform Platform => DatabasePlatform.Sqlite;
    /// <summary>
    /// A file needs no port and no user, hence 0 and an empty string. main is the name SQLite gives
    /// the opened file.
    /// </summary>
    public int DefaultPort => 0;
    public string DefaultDatabase => "main";
    public string DefaultUser => "";

    /// <summary>A plain name that isn't a keyword stays bare; anything else is double-quoted.</summary>
    public static string Quote(string name)
        => LocalizableRegexes.SimpleIdentifierPattern().IsMatch(name) && !Keywords.Contains(name)
            ? name
            : "\"" + name.Replace("\"", "\"\"") + "\"";

    public async Task<DbConnection> OpenAsync(DatabaseConnection connection, string? password, string? database,
        CancellationToken cancellationToken)
    {
        // The file path is the connection's Host. ReadOnly wins over CreateFile; with neither set,
        // opening a file that does not exist fails instead of creating it.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = connection.Host,
            Mode = connection.ReadOnly ? SqliteOpenMode.ReadOnly
                : connection.CreateFile ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
        };
        return await OpenedAsync(new SqliteConnection(builder.ConnectionString), cancellationToken);
    }

    /// <summary>
    /// Reports the version of the SQLite library the connection runs on, with no query needed.
    /// </summary>
    public Task<string?> ServerVersionAsync(DbConnection connection, CancellationToken cancellationToken)
        => Task.FromResult<string?>("SQLite " + ((SqliteConnection)connection).ServerVersion);

    /// <summary>
    /// Lists the databases open on this connection in seq order, which puts main (seq 0) first.
    /// </summary>
    public async Task<IReadOnlyList<string>> DatabasesAsync(DbConnection connection, CancellationToken cancellationToken)
        => await QueryAsync(connection, "SELECT name FROM pragma_database_list ORDER BY seq", r => r.GetString(0), cancellationToken);

    public async Task<IReadOnlyList<CatalogObject>> ObjectsAsync(DbConnection connection, CatalogKind kind, CancellationToken cancellationToken)
    {
        // Only tables and views are listed here. Their Id is the bare name, which PartsAsync and
        // ScriptCreateAsync use as the object name.
        string? type = kind switch { CatalogKind.Table => "table", CatalogKind.View => "view", _ => null };
        // SQLite has no procedures, functions, sequences, schemas or logins.
        if (type is null)
            return [];
        // The ESCAPE in UserObjects makes _ literal, so only names starting with sqlite_ are
        // excluded; without it, _ would match any character.
        return await QueryAsync(connection, $"SELECT name FROM sqlite_master WHERE type = @type AND {UserObjects} ORDER BY name",
            r => new CatalogObject(kind, r.GetString(0), Quote(r.GetString(0)), r.GetString(0)), cancellationToken, ("type", type));
    }

    public async Task<IReadOnlyList<CatalogObject>> PartsAsync(DbConnection connection, CatalogObject owner, CatalogKind kind,
        CancellationToken cancellationToken)
    {
        string table = owner.Id;
        switch (kind)
        {
            case CatalogKind.Column:
                // Collects the columns on the local side of any foreign key, matched
                // case-insensitively as SQLite matches names.
                var foreign = (await QueryAsync(connection, "SELECT \"from\" FROM pragma_foreign_key_list(@table)", r => r.GetString(0),
                    cancellationToken, ("table", table))).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // pk is the column's position in the primary key, or 0. type is empty for a column
                // declared without one, and then no type tag is added. A column declared id
                // INTEGER PRIMARY KEY without NOT NULL reads "PK, INTEGER, null".
                return await QueryAsync(connection, "SELECT name, type, \"notnull\", pk FROM pragma_table_info(@table) ORDER BY cid", r =>
                {
                    var tags = new List<string>();
                    if (r.GetInt64(3) > 0)
                        tags.Add("PK");
                    if (foreign.Contains(r.GetString(0)))
                        tags.Add("FK");
                    if (r.GetString(1).Length > 0)
                        tags.Add(r.GetString(1));
                    tags.Add(r.GetInt64(2) != 0 ? "not null" : "null");
                    return new CatalogObject(CatalogKind.Column, r.GetString(0), Quote(r.GetString(0)), table + ":" + r.GetString(0), string.Join(", ", tags));
                }, cancellationToken, ("table", table));

            case CatalogKind.Key:
                var keys = new List<CatalogObject>();
                // SQLite gives a primary key no name, so one is made as PK_table, listing its
                // columns in key order: table orders keyed on (a, b) gives PK_orders with detail
                // "primary key (a, b)". A table with no declared primary key adds nothing.
                if ((await QueryAsync(connection, "SELECT name FROM pragma_table_info(@table) WHERE pk > 0 ORDER BY pk", r => r.GetString(0),
                        cancellationToken, ("table", table))) is { Count: > 0 } primary)
                    keys.Add(new CatalogObject(CatalogKind.Key, "PK_" + table, Quote("PK_" + table), table, "primary key (" + string.Join(", ", primary) + ")"));
                // origin 'u' marks indexes created by UNIQUE constraints; each one's name is also
                // its Id.
                keys.AddRange(await QueryAsync(connection, "SELECT name FROM pragma_index_list(@table) WHERE origin = 'u' ORDER BY name",
                    r => new CatalogObject(CatalogKind.Key, r.GetString(0), Quote(r.GetString(0)), r.GetString(0), "unique"), cancellationToken, ("table", table)));
                keys.AddRange(await QueryAsync(connection, "SELECT id, \"table\", group_concat(\"from\", ', ') FROM pragma_foreign_key_list(@table) GROUP BY id, \"table\" ORDER BY id",
                    r => new CatalogObject(CatalogKind.Key, $"FK_{table}_{r.GetInt64(0)}", Quote($"FK_{table}_{r.GetInt64(0)}"), table,
                        $"foreign key ({r.GetString(2)}) to {r.GetString(1)}"), cancellationToken, ("table", table)));
                return keys;

            case CatalogKind.Index:
                // origin 'c' keeps only indexes made by CREATE INDEX; unique-constraint indexes
                // are listed under keys instead.
                return await QueryAsync(connection, "SELECT name, \"unique\" FROM pragma_index_list(@table) WHERE origin = 'c' ORDER BY name",
                    r => new CatalogObject(CatalogKind.Index, r.GetString(0), Quote(r.GetString(0)), r.GetString(0), r.GetInt64(1) != 0 ? "unique" : null),
                    cancellationToken, ("table", table));

            case CatalogKind.Trigger:
                return await QueryAsync(connection, "SELECT name FROM sqlite_master WHERE type = 'trigger' AND tbl_name = @table ORDER BY name",
                    r => new CatalogObject(CatalogKind.Trigger, r.GetString(0), Quote(r.GetString(0)), r.GetString(0)), cancellationToken, ("table", table));

            case CatalogKind.Constraint:
                return [];

            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }

    /// <summary>The text SQLite keeps for the object; a table's is followed by its indexes' and triggers'.</summary>
    public async Task<string?> ScriptCreateAsync(DbConnection connection, CatalogObject item, CancellationToken cancellationToken)
    {
        // Keys, constraints and columns live inside their table's text and have no script of their
        // own.
        if (item.Kind is CatalogKind.Key or CatalogKind.Constraint or CatalogKind.Column)
            return null;
        // @table is true only for a table, which then also pulls in its indexes and triggers by
        // tbl_name. The ORDER BY puts the object's own text first, then indexes, then triggers,
        // each group by name. sql IS NOT NULL skips auto-created indexes, which store no text.
        // Null is returned when nothing matches.
        var definitions = await QueryAsync(connection,
            "SELECT sql FROM sqlite_master WHERE sql IS NOT NULL AND (name = @name OR (@table AND type IN ('index', 'trigger') AND tbl_name = @name)) " +
            "ORDER BY CASE type WHEN 'table' THEN 0 WHEN 'view' THEN 0 WHEN 'index' THEN 1 ELSE 2 END, name",
            r => SqliteScripts.Term(r.GetString(0)), cancellationToken, ("name", item.Id), ("table", item.Kind == CatalogKind.Table));
        return definitions.Count == 0 ? null : string.Join("\n\n", definitions);
    }

    /// <summary>
    /// Only tables, views, indexes and triggers get a DROP statement; any other kind gives null.
    /// </summary>
    public string? ScriptDrop(CatalogObject item) => item.Kind switch
    {
        CatalogKind.Table => "DROP TABLE " + item.SqlName + ";",
        CatalogKind.View => "DROP VIEW " + item.SqlName + ";",
        CatalogKind.Index => "DROP INDEX " + item.SqlName + ";",
        CatalogKind.Trigger => "DROP TRIGGER " + item.SqlName + ";",
        _ => null,
    };

    /// <summary>SQLite sends no notices.</summary>
    public IDisposable WatchMessages(DbConnection connection, Action<string> message) => new Unsubscribe(() => { });

    /// <summary>
    /// Every SqliteException is reported with the severity ERROR and its SQLite error code; any
    /// other exception gives null.
    /// </summary>
    public QueryError? Describe(Exception error) => error is SqliteException sqlite
        ? new QueryError(sqlite.SqliteErrorCode.ToString(System.Globalization.CultureInfo.InvariantCulture), "ERROR", sqlite.Message, 0)
        : null;

    /// <summary>
    /// The row count goes into a LIMIT clause at the end; with no columns chosen the query selects
    /// *.
    /// </summary>
    public string SelectTopRows(CatalogObject table, IReadOnlyList<CatalogObject> columns, int count)
        => $"SELECT {(columns.Count == 0 ? "*" : string.Join(",\n       ", columns.Select(c => c.SqlName)))}\n"
            + $"FROM {table.SqlName}\nLIMIT {count};";

    /// <summary>Tables keep their whole CREATE statement (the compare rebuilds from it); the tables a virtual table
    /// keeps its data in are left out, since creating the virtual table makes them.</summary>
    public async Task<DatabaseSchema> ReadSchemaAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        var schema = new DatabaseSchema();
        // Reads every user object that has stored text, ordered by sqlite_master's rowid.
        var objects = await QueryAsync(connection, $"SELECT type, name, tbl_name, sql FROM sqlite_master WHERE sql IS NOT NULL AND {UserObjects} ORDER BY rowid",
            r => (Type: r.GetString(0), Name: r.GetString(1), Table: r.GetString(2), Sql: r.GetString(3)), cancellationToken);
        // Finds the names of virtual tables by matching the CREATE VIRTUAL TABLE pattern against
        // their text.
        var virtualTables = objects.Where(o => o.Type == "table" && LocalizableRegexes.CreateVirtualTablePattern().IsMatch(o.Sql)).Select(o => o.Name).ToList();
        foreach (var o in objects)
        {
            switch (o.Type)
            {
                // Skips the shadow tables a virtual table keeps its data in, recognised by the
                // virtual table's name plus an underscore: for virtual table docs, docs_data is
                // skipped and docs itself is kept.
                case "table" when !virtualTables.Any(v => o.Name.StartsWith(v + "_", StringComparison.OrdinalIgnoreCase)):
                    // table_xinfo also lists generated columns: hidden 2 becomes "v" (virtual), 3
                    // becomes "s" (stored), and anything else is empty. The declared default is
                    // kept as text, and the fourth argument is true for NOT NULL.
                    var columns = await QueryAsync(connection, "SELECT name, type, \"notnull\", dflt_value, hidden FROM pragma_table_xinfo(@table) ORDER BY cid",
                        r => new DbColumn(r.GetString(0), Quote(r.GetString(0)), r.GetString(1), r.GetInt64(2) != 0, r.IsDBNull(3) ? null : r.GetString(3),
                            null, r.GetInt64(4) switch { 2 => "v", 3 => "s", _ => "" }), cancellationToken, ("table", o.Name));
                    // The table's Constraints list stays empty, because its whole normalized
                    // CREATE statement carries them. Every object is placed in schema main.
                    schema.Tables.Add(new DbTable("main", o.Name, Quote(o.Name), null, columns, [], DatabaseSchema.Normalize(o.Sql)));
                    break;
                case "index":
                    schema.Indexes.Add(new DbIndex("main", o.Table, o.Name, Quote(o.Name), DatabaseSchema.Normalize(o.Sql)));
                    break;
                case "view":
                    schema.Views.Add(new DbView("main", o.Name, Quote(o.Name), false, DatabaseSchema.Normalize(o.Sql)));
                    break;
                case "trigger":
                    // tbl_name is the table a trigger belongs to, so it fills the trigger's
                    // parent-name slots.
                    schema.Triggers.Add(new DbTrigger("main", o.Table, o.Name, Quote(o.Table), Quote(o.Name), DatabaseSchema.Normalize(o.Sql)));
                    break;
            }
        }
        return schema;
    }

    public SchemaComparison Compare(DatabaseSchema source, DatabaseSchema target, PublishOptions options)
        => SqliteSchemaCompare.Compare(source, target, options);

    public IReadOnlyList<ScriptedObject> ScriptObjects(DatabaseSchema schema) => SqliteScripts.Script(schema);

    /// <summary>
    /// order is a keyword, so it comes back in double quotes; a name containing a double quote has
    /// it doubled, so a"b becomes "a""b".
    /// </summary>
    public string QuoteName(string name) => Quote(name);

    public ScriptStyle ScriptStyle => SqliteSchemaCompare.Style;

    /// <summary>A SQLite database is its file: there is no statement that creates or drops one.</summary>
    public string ScriptCreateDatabase(string name) => throw new NotSupportedException("A SQLite database is a file; open it with CreateFile instead.");

    public string ScriptDropDatabase(string name) => throw new NotSupportedException("A SQLite database is a file; delete the file instead.");

    public string? ScratchSettings => null;

    /// <summary>
    /// Empties the pool for this connection's connection string, so none of its pooled connections
    /// is reused.
    /// </summary>
    public void ClearPool(DbConnection connection) => SqliteConnection.ClearPool((SqliteConnection)connection);
}
