/*
 * Implements the SQL Server side of the driver interface. OpenAsync builds a SqlConnection from
 * the saved connection, and the other members query the catalog on a connection the caller has
 * already opened. ObjectsAsync lists top-level objects whose Id is their object_id as text.
 * PartsAsync takes such an owner and lists its columns, keys, constraints, indexes and triggers;
 * columns and indexes get composite ids of the form objectId:part. ScriptCreateAsync turns any of
 * these items back into DDL: it takes module text straight from the server and rebuilds tables,
 * keys and indexes through ReadAsync, which also feeds ReadSchemaAsync and the schema compare.
 * Drop and database scripts are built from names alone.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using static TordaTia.Plugin.Database.DriverCommon;

namespace TordaTia.Plugin.Database;

/// <summary>
/// SQL Server driver on <see cref="SqlConnection"/>. Catalogs are read from the <c>sys</c> views; modules keep
/// their own text (<c>OBJECT_DEFINITION</c>), and tables, keys and indexes are written from the catalog.
/// </summary>
internal sealed class SqlServerDriver : IDatabaseDriver
{
    /// <summary>dbo and the schemas users made; not sys, INFORMATION_SCHEMA, guest or the fixed roles' schemas.</summary>
    private const string UserSchema = "(s.schema_id = 1 OR s.schema_id BETWEEN 5 AND 16383)";

    /// <summary>A type as a column declares it: <c>nvarchar(50)</c>, <c>decimal(10,2)</c>, <c>varbinary(max)</c>.</summary>
    private const string TypeName = @"CASE WHEN t.is_user_defined = 1 THEN QUOTENAME(SCHEMA_NAME(t.schema_id)) + '.' + QUOTENAME(t.name)
     WHEN t.name IN ('varchar', 'char', 'varbinary', 'binary') THEN t.name + '(' + CASE WHEN c.max_length = -1 THEN 'max' ELSE CAST(c.max_length AS varchar(10)) END + ')'
     WHEN t.name IN ('nvarchar', 'nchar') THEN t.name + '(' + CASE WHEN c.max_length = -1 THEN 'max' ELSE CAST(c.max_length / 2 AS varchar(10)) END + ')'
     WHEN t.name IN ('decimal', 'numeric') THEN t.name + '(' + CAST(c.precision AS varchar(10)) + ',' + CAST(c.scale AS varchar(10)) + ')'
     WHEN t.name IN ('datetime2', 'time', 'datetimeoffset') THEN t.name + '(' + CAST(c.scale AS varchar(10)) + ')'
     ELSE t.name END";

    /// <summary>
    /// The port OpenAsync leaves out of the data source, and the database it falls back to when
    /// neither the call nor the connection names one.
    /// </summary>
    public DatabasePlatform Platform => DatabasePlatform.SqlServer;
    public int DefaultPort => 1433;
    public string DefaultDatabase => "master";
    public string DefaultUser => "sa";

    public async Task<DbConnection> OpenAsync(DatabaseConnection connection, string? password, string? database,
        CancellationToken cancellationToken)
    {
        // A port of 0 or 1433 gives just the host; any other port is appended after a comma, so
        // host db1 with port 1450 becomes "db1,1450". The catalog is the requested database, else
        // the connection's, else master. Both timeouts are in seconds.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = connection.Port == 0 || connection.Port == DefaultPort ? connection.Host : connection.Host + "," + connection.Port.ToString(CultureInfo.InvariantCulture),
            InitialCatalog = database ?? connection.Database ?? DefaultDatabase,
            ApplicationName = DatabaseHost.ProductName,
            TrustServerCertificate = connection.TrustServerCertificate,
            ConnectTimeout = 15,
            CommandTimeout = 30,
        };
        // Windows authentication signs in as the process's Windows identity, so neither user nor
        // password goes into the connection string; otherwise both do.
        if (connection.Authentication == DatabaseAuthentication.Windows)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = connection.User;
            builder.Password = password;
        }
        return await OpenedAsync(new SqlConnection(builder.ConnectionString), cancellationToken);
    }

    /// <summary>
    /// Needs no round trip: the version string comes from the open SqlConnection and is prefixed
    /// with "SQL Server ".
    /// </summary>
    public Task<string?> ServerVersionAsync(DbConnection connection, CancellationToken cancellationToken)
        => Task.FromResult<string?>("SQL Server " + ((SqlConnection)connection).ServerVersion);

    /// <summary>
    /// HAS_DBACCESS keeps only the databases the current login can open, sorted by name.
    /// </summary>
    public async Task<IReadOnlyList<string>> DatabasesAsync(DbConnection connection, CancellationToken cancellationToken)
        => await QueryAsync(connection, "SELECT name FROM sys.databases WHERE HAS_DBACCESS(name) = 1 ORDER BY name", r => r.GetString(0), cancellationToken);

    public async Task<IReadOnlyList<CatalogObject>> ObjectsAsync(DbConnection connection, CatalogKind kind, CancellationToken cancellationToken)
    {
        // Every listing query returns four columns in the order the mapper below reads them: the
        // object_id as text (the item's Id), the display name schema.name, the bracket-quoted
        // name, and a detail column that is NULL for plain objects. is_ms_shipped = 0 leaves out
        // objects the server installs itself.
        string ObjectsOfType(string types) => $@"SELECT CAST(o.object_id AS varchar(20)), s.name + '.' + o.name, QUOTENAME(s.name) + '.' + QUOTENAME(o.name), NULL
FROM sys.objects o JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE o.type IN ({types}) AND o.is_ms_shipped = 0 ORDER BY 2";
        // Functions cover the three function type codes FN, IF and TF. Schemas show their owner as
        // detail, and logins show their type in lower case; logins whose names begin with ## are
        // skipped. Any other kind throws.
        string sql = kind switch
        {
            CatalogKind.Table => ObjectsOfType("'U'"),
            CatalogKind.View => ObjectsOfType("'V'"),
            CatalogKind.Procedure => ObjectsOfType("'P'"),
            CatalogKind.Function => ObjectsOfType("'FN', 'IF', 'TF'"),
            CatalogKind.Sequence => ObjectsOfType("'SO'"),
            CatalogKind.Schema => $"SELECT CAST(s.schema_id AS varchar(20)), s.name, QUOTENAME(s.name), 'owner ' + USER_NAME(s.principal_id) FROM sys.schemas s WHERE {UserSchema} ORDER BY 2",
            CatalogKind.Login => @"SELECT CAST(principal_id AS varchar(20)), name, QUOTENAME(name), LOWER(type_desc) FROM sys.server_principals
WHERE type IN ('S', 'U', 'G', 'E', 'X') AND name NOT LIKE '##%' ORDER BY 2",
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
        return await QueryAsync(connection, sql, r => new CatalogObject(kind, r.GetString(1), r.GetString(2), r.GetString(0), r.IsDBNull(3) ? null : r.GetString(3)),
            cancellationToken);
    }

    public async Task<IReadOnlyList<CatalogObject>> PartsAsync(DbConnection connection, CatalogObject owner, CatalogKind kind,
        CancellationToken cancellationToken)
    {
        // owner.Id is the object_id string that ObjectsAsync produced, so it parses as an int and
        // is bound as @id in every case below.
        var id = ("id", (object)int.Parse(owner.Id, CultureInfo.InvariantCulture));
        switch (kind)
        {
            // Tags are added in a fixed order: PK when the column is in a primary key, FK when it
            // is in a foreign key, then its declared type from TypeName, then its nullability. A
            // nullable int foreign-key column reads "FK, int, null". The Id is ownerId:columnName,
            // so it stays unique across tables.
            case CatalogKind.Column:
                return await QueryAsync(connection, $@"SELECT c.name, {TypeName}, c.is_nullable,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM sys.index_columns ic JOIN sys.indexes i ON i.object_id = ic.object_id AND i.index_id = ic.index_id
                  WHERE i.is_primary_key = 1 AND ic.object_id = c.object_id AND ic.column_id = c.column_id) THEN 1 ELSE 0 END AS bit),
       CAST(CASE WHEN EXISTS (SELECT 1 FROM sys.foreign_key_columns f WHERE f.parent_object_id = c.object_id AND f.parent_column_id = c.column_id) THEN 1 ELSE 0 END AS bit),
       QUOTENAME(c.name)
FROM sys.columns c JOIN sys.types t ON t.user_type_id = c.user_type_id WHERE c.object_id = @id ORDER BY c.column_id", r =>
                {
                    var tags = new List<string>();
                    if (r.GetBoolean(3))
                        tags.Add("PK");
                    if (r.GetBoolean(4))
                        tags.Add("FK");
                    tags.Add(r.GetString(1));
                    tags.Add(r.GetBoolean(2) ? "null" : "not null");
                    return new CatalogObject(CatalogKind.Column, r.GetString(0), r.GetString(5), owner.Id + ":" + r.GetString(0), string.Join(", ", tags));
                }, cancellationToken, id);

            // Primary, unique and foreign keys come from two catalog views joined with UNION ALL.
            // Rows sort by their detail text and then by name, so foreign keys come before primary
            // and unique keys. The Id is the constraint's own object_id, which ScriptCreateAsync
            // uses to find its table.
            case CatalogKind.Key:
                return await QueryAsync(connection, @"SELECT CAST(object_id AS varchar(20)), name, QUOTENAME(name), CASE type WHEN 'PK' THEN 'primary key' ELSE 'unique' END
FROM sys.key_constraints WHERE parent_object_id = @id
UNION ALL SELECT CAST(object_id AS varchar(20)), name, QUOTENAME(name), 'foreign key' FROM sys.foreign_keys WHERE parent_object_id = @id ORDER BY 4, 2",
                    r => new CatalogObject(kind, r.GetString(1), r.GetString(2), r.GetString(0), r.GetString(3)), cancellationToken, id);

            // Rows sort on their detail text, so check constraints come before default
            // constraints. The Id is again the constraint's own object_id.
            case CatalogKind.Constraint:
                return await QueryAsync(connection, @"SELECT CAST(object_id AS varchar(20)), name, QUOTENAME(name), 'check' FROM sys.check_constraints WHERE parent_object_id = @id
UNION ALL SELECT CAST(object_id AS varchar(20)), name, QUOTENAME(name), 'default' FROM sys.default_constraints WHERE parent_object_id = @id ORDER BY 4, 2",
                    r => new CatalogObject(kind, r.GetString(1), r.GetString(2), r.GetString(0), r.GetString(3)), cancellationToken, id);

            // index_id > 0 skips the heap entry. An index_id is unique only within its table, so
            // the Id is ownerId:indexId, which the Index case of ScriptCreateAsync splits. The
            // detail puts primary key or unique before the lower-cased type, e.g. "primary key,
            // clustered".
            case CatalogKind.Index:
                return await QueryAsync(connection, @"SELECT CAST(index_id AS varchar(20)), name, QUOTENAME(name), LOWER(type_desc), is_primary_key, is_unique
FROM sys.indexes WHERE object_id = @id AND index_id > 0 ORDER BY name",
                    r => new CatalogObject(kind, r.GetString(1), r.GetString(2), owner.Id + ":" + r.GetString(0),
                        (r.GetBoolean(4) ? "primary key, " : r.GetBoolean(5) ? "unique, " : "") + r.GetString(3)), cancellationToken, id);

            // Triggers are found by parent_id. The Id is the trigger's own object_id, so its text
            // can be fetched with OBJECT_DEFINITION.
            case CatalogKind.Trigger:
                return await QueryAsync(connection, "SELECT CAST(object_id AS varchar(20)), name, QUOTENAME(name) FROM sys.triggers WHERE parent_id = @id ORDER BY name",
                    r => new CatalogObject(kind, r.GetString(1), r.GetString(2), r.GetString(0)), cancellationToken, id);

            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }

    public async Task<string?> ScriptCreateAsync(DbConnection connection, CatalogObject item, CancellationToken cancellationToken)
    {
        // Fetches the stored module text for item.Id, trimmed. Returns null when the server
        // returns no text or no row.
        async Task<string?> Definition() => (await QueryAsync(connection, "SELECT OBJECT_DEFINITION(@id)",
            r => r.IsDBNull(0) ? null : r.GetString(0), cancellationToken, ("id", (object)int.Parse(item.Id, CultureInfo.InvariantCulture)))).FirstOrDefault()?.Trim();
        switch (item.Kind)
        {
            // Modules are scripted from their own stored text rather than rebuilt from the
            // catalog.
            case CatalogKind.View or CatalogKind.Procedure or CatalogKind.Function or CatalogKind.Trigger:
                return await Definition();
            case CatalogKind.Schema:
                return "CREATE SCHEMA " + item.SqlName + ";";
            case CatalogKind.Table:
            {
                // ReadAsync with a table id reads only that table, so Tables[0] is that table. The
                // CREATE TABLE and each of its indexes become separate batches joined by GO.
                var schema = await ReadAsync(connection, int.Parse(item.Id, CultureInfo.InvariantCulture), cancellationToken);
                return string.Join("\n\nGO\n\n", new[] { SqlServerSchemaCompare.CreateTable(schema.Tables[0], true) + ";" }
                    .Concat(schema.Indexes.Select(i => i.Definition + ";")));
            }
            case CatalogKind.Sequence:
                return (await ReadSequencesAsync(connection, int.Parse(item.Id, CultureInfo.InvariantCulture), cancellationToken)).FirstOrDefault()?.Definition + ";";
            case CatalogKind.Key or CatalogKind.Constraint:
            {
                // Keys and check or default constraints have no text of their own. The
                // constraint's parent table is looked up, that table's schema is read, and the
                // statement is rebuilt from it. The result is null when the object no longer
                // exists.
                var table = await QueryAsync(connection, "SELECT parent_object_id FROM sys.objects WHERE object_id = @id", r => r.GetInt32(0),
                    cancellationToken, ("id", (object)int.Parse(item.Id, CultureInfo.InvariantCulture)));
                if (table.Count == 0)
                    return null;
                var schema = await ReadAsync(connection, table[0], cancellationToken);
                var owner = schema.Tables[0];
                // Primary, unique, check and foreign keys are in the table's Constraints, but
                // default constraints are not. A default is therefore found through the column
                // whose DefaultName matches and written as ALTER TABLE … ADD CONSTRAINT … DEFAULT
                // … FOR.
                if (owner.Constraints.FirstOrDefault(c => c.Name == item.Name) is { } constraint)
                    return SqlServerSchemaCompare.AddConstraint(owner, constraint) + ";";
                return owner.Columns.FirstOrDefault(c => c.DefaultName == item.Name) is { Default: { } value } column
                    ? $"ALTER TABLE {owner.Sql} ADD CONSTRAINT {item.SqlName} DEFAULT {value} FOR {column.Sql};"
                    : null;
            }
            case CatalogKind.Index:
            {
                // item.Id is ownerId:indexId from PartsAsync. Only the table part is used, since
                // the index is then matched by name.
                var parts = item.Id.Split(':');
                var schema = await ReadAsync(connection, int.Parse(parts[0], CultureInfo.InvariantCulture), cancellationToken);
                if (schema.Indexes.FirstOrDefault(i => i.Name == item.Name) is { } index)
                    return index.Definition + ";";
                // ReadAsync keeps indexes that back a primary key or unique constraint out of
                // Indexes, so those are scripted as the constraint instead.
                return schema.Tables[0].Constraints.FirstOrDefault(c => c.Name == item.Name) is { } key
                    ? SqlServerSchemaCompare.AddConstraint(schema.Tables[0], key) + ";"
                    : null;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Covers only object kinds that have a standalone DROP statement; keys, constraints, columns
    /// and indexes give null.
    /// </summary>
    public string? ScriptDrop(CatalogObject item) => item.Kind switch
    {
        CatalogKind.Table => "DROP TABLE " + item.SqlName + ";",
        CatalogKind.View => "DROP VIEW " + item.SqlName + ";",
        CatalogKind.Procedure => "DROP PROCEDURE " + item.SqlName + ";",
        CatalogKind.Function => "DROP FUNCTION " + item.SqlName + ";",
        CatalogKind.Sequence => "DROP SEQUENCE " + item.SqlName + ";",
        CatalogKind.Schema => "DROP SCHEMA " + item.SqlName + ";",
        CatalogKind.Login => "DROP LOGIN " + item.SqlName + ";",
        CatalogKind.Trigger => "DROP TRIGGER " + item.SqlName + ";",
        _ => null,
    };

    public IDisposable WatchMessages(DbConnection connection, Action<string> message)
    {
        var conn = (SqlConnection)connection;
        // Messages with a severity above 10 are errors and are shown in the server's "Msg N, Level
        // L: text" style. Lower ones, such as PRINT output, are passed on as bare text. Disposing
        // the returned object detaches the handler.
        SqlInfoMessageEventHandler handler = (_, e) =>
        {
            foreach (SqlError error in e.Errors)
                message(error.Class > 10 ? $"Msg {error.Number}, Level {error.Class}: {error.Message}" : error.Message);
        };
        conn.InfoMessage += handler;
        return new Unsubscribe(() => conn.InfoMessage -= handler);
    }

    /// <summary>
    /// Only a SqlException is described: its number, severity class and state go out as invariant
    /// text, along with the line the server reported. Any other exception gives null.
    /// </summary>
    public QueryError? Describe(Exception error) => error is SqlException sql
        ? new QueryError(sql.Number.ToString(CultureInfo.InvariantCulture), sql.Class.ToString(CultureInfo.InvariantCulture), sql.Message, 0,
            Line: sql.LineNumber, State: sql.State.ToString(CultureInfo.InvariantCulture))
        : null;

    /// <summary>
    /// count goes into TOP. With no columns chosen the query selects *; otherwise it lists one
    /// quoted name per line. For 100 rows of [dbo].[T] with no columns the result is "SELECT TOP
    /// (100) *\nFROM [dbo].[T];".
    /// </summary>
    public string SelectTopRows(CatalogObject table, IReadOnlyList<CatalogObject> columns, int count)
        => $"SELECT TOP ({count}) {(columns.Count == 0 ? "*" : string.Join(",\n       ", columns.Select(c => c.SqlName)))}\n"
            + $"FROM {table.SqlName};";

    public Task<DatabaseSchema> ReadSchemaAsync(DbConnection connection, CancellationToken cancellationToken)
        => ReadAsync(connection, null, cancellationToken);

    /// <summary>The database's schema, or only one table's (its columns, constraints and indexes).</summary>
    private static async Task<DatabaseSchema> ReadAsync(DbConnection connection, int? table, CancellationToken cancellationToken)
    {
        // One body serves two modes. With a table id, every table-scoped query gets the " AND
        // o.object_id = @table" filter and the method stops after indexes. With null, it also
        // reads schemas, user types, sequences and module objects.
        var schema = new DatabaseSchema();
        var only = table is null ? "" : " AND o.object_id = @table";
        (string, object)[] parameters = table is null ? [] : [("table", (object)table.Value)];

        if (table is null)
        {
            // Schemas come in schema_id order, so dbo (id 1) is first.
            schema.Schemas.AddRange(await QueryAsync(connection, $"SELECT s.name FROM sys.schemas s WHERE {UserSchema} ORDER BY s.schema_id", r => r.GetString(0), cancellationToken));
            // Only alias types are read; table types are excluded. Each becomes a CREATE TYPE on
            // its base type b, with the same length rules as TypeName plus its nullability: an
            // nvarchar alias with max_length 40 becomes FROM nvarchar(20).
            schema.Types.AddRange(await QueryAsync(connection, @"SELECT s.name, t.name, QUOTENAME(s.name) + '.' + QUOTENAME(t.name),
       'CREATE TYPE ' + QUOTENAME(s.name) + '.' + QUOTENAME(t.name) + ' FROM ' + b.name +
       CASE WHEN b.name IN ('varchar', 'char', 'varbinary', 'binary') THEN '(' + CASE WHEN t.max_length = -1 THEN 'max' ELSE CAST(t.max_length AS varchar(10)) END + ')'
            WHEN b.name IN ('nvarchar', 'nchar') THEN '(' + CASE WHEN t.max_length = -1 THEN 'max' ELSE CAST(t.max_length / 2 AS varchar(10)) END + ')'
            WHEN b.name IN ('decimal', 'numeric') THEN '(' + CAST(t.precision AS varchar(10)) + ',' + CAST(t.scale AS varchar(10)) + ')'
            ELSE '' END + CASE WHEN t.is_nullable = 1 THEN ' NULL' ELSE ' NOT NULL' END
FROM sys.types t JOIN sys.schemas s ON s.schema_id = t.schema_id JOIN sys.types b ON b.user_type_id = t.system_type_id
WHERE t.is_user_defined = 1 AND t.is_table_type = 0 ORDER BY t.user_type_id",
                r => new DbType(r.GetString(0), r.GetString(1), r.GetString(2), 'd', r.GetString(3), null), cancellationToken));
            schema.Sequences.AddRange(await ReadSequencesAsync(connection, null, cancellationToken));
        }

        // Default constraints are read for the whole database, even in one-table mode, and keyed
        // by table and column id. A column has at most one default constraint, so ToDictionary
        // gets one entry per column. Each column below takes its default from here.
        var defaults = await QueryAsync(connection, @"SELECT parent_object_id, parent_column_id, name, definition, is_system_named FROM sys.default_constraints",
            r => (Table: r.GetInt32(0), Column: r.GetInt32(1), Name: r.GetString(2), Definition: r.GetString(3), SystemNamed: r.GetBoolean(4)), cancellationToken);
        var defaultOf = defaults.ToDictionary(d => (d.Table, d.Column));
        // Returns one row per column of user tables, ordered by table and column position and
        // grouped into a lookup by table id. An identity column gives "seed,increment", e.g.
        // "1,1", and other columns give NULL. cc.definition is non-null only for computed columns.
        var columns = (await QueryAsync(connection, $@"SELECT c.object_id, c.column_id, c.name, QUOTENAME(c.name), {TypeName}, c.is_nullable,
       CAST(ic.seed_value AS varchar(40)) + ',' + CAST(ic.increment_value AS varchar(40)), cc.definition, cc.is_persisted
FROM sys.columns c JOIN sys.types t ON t.user_type_id = c.user_type_id JOIN sys.objects o ON o.object_id = c.object_id
LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id
LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
WHERE o.type = 'U' AND o.is_ms_shipped = 0{only} ORDER BY c.object_id, c.column_id", r =>
        {
            // A computed column carries its expression in the default slot, marked "p" when
            // persisted and "v" otherwise, and it never gets a default-constraint name. A column
            // without a default gets the tuple's default value, so its definition and name are
            // null and SystemNamed is false. The fourth DbColumn argument is the inverse of
            // is_nullable.
            var computed = !r.IsDBNull(7);
            var constraint = defaultOf.GetValueOrDefault((r.GetInt32(0), r.GetInt32(1)));
            return (Table: r.GetInt32(0), Column: new DbColumn(r.GetString(2), r.GetString(3), r.GetString(4), !r.GetBoolean(5),
                computed ? r.GetString(7) : constraint.Definition, r.IsDBNull(6) ? "" : r.GetString(6),
                computed ? (r.GetBoolean(8) ? "p" : "v") : "", computed ? null : constraint.Name, constraint.SystemNamed));
        }, cancellationToken, parameters)).ToLookup(c => c.Table, c => c.Column);

        // Lists the columns of every index in key order, each quoted and marked DESC when
        // descending. Included columns are flagged, so Columns can return either the key list or
        // the INCLUDE list for one (object_id, index_id) pair. Keys [A] DESC and [B] plus included
        // [C] give "[A] DESC, [B]" and "[C]".
        var keyColumns = (await QueryAsync(connection, @"SELECT ic.object_id, ic.index_id, QUOTENAME(c.name) + CASE WHEN ic.is_descending_key = 1 THEN ' DESC' ELSE '' END, ic.is_included_column
FROM sys.index_columns ic JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id ORDER BY ic.object_id, ic.index_id, ic.key_ordinal, ic.index_column_id",
            r => (Key: (r.GetInt32(0), r.GetInt32(1)), Column: r.GetString(2), Included: r.GetBoolean(3)), cancellationToken)).ToLookup(c => c.Key);
        string Columns((int, int) key, bool included) => string.Join(", ", keyColumns[key].Where(c => c.Included == included).Select(c => c.Column));

        var constraints = new List<(int Table, DbConstraint Constraint)>();
        // Primary and unique constraints take their column list from the index that enforces them,
        // joined through unique_index_id. The definition reads, for example, "PRIMARY KEY
        // CLUSTERED ([Id])", with kind letter 'p' or 'u'.
        constraints.AddRange(await QueryAsync(connection, $@"SELECT k.parent_object_id, k.unique_index_id, k.name, QUOTENAME(k.name), k.type, i.type_desc, k.is_system_named
FROM sys.key_constraints k JOIN sys.indexes i ON i.object_id = k.parent_object_id AND i.index_id = k.unique_index_id JOIN sys.objects o ON o.object_id = k.parent_object_id
WHERE o.is_ms_shipped = 0{only}", r => (r.GetInt32(0), new DbConstraint(r.GetString(2), r.GetString(3), r.GetString(4) == "PK" ? 'p' : 'u',
            $"{(r.GetString(4) == "PK" ? "PRIMARY KEY" : "UNIQUE")} {r.GetString(5)} ({Columns((r.GetInt32(0), r.GetInt32(1)), false)})", r.GetBoolean(6))),
            cancellationToken, parameters));
        // Check constraints keep the server's stored expression after CHECK.
        constraints.AddRange(await QueryAsync(connection, $@"SELECT k.parent_object_id, k.name, QUOTENAME(k.name), k.definition, k.is_system_named
FROM sys.check_constraints k JOIN sys.objects o ON o.object_id = k.parent_object_id WHERE o.is_ms_shipped = 0{only}",
            r => (r.GetInt32(0), new DbConstraint(r.GetString(1), r.GetString(2), 'c', "CHECK " + r.GetString(3), r.GetBoolean(4))), cancellationToken, parameters));
        // Returns the column pairs of every foreign key in constraint-column order, keyed by the
        // constraint's object_id. A multi-column key thus pairs each local column with the column
        // it references, in the same position.
        var foreignColumns = (await QueryAsync(connection, @"SELECT f.constraint_object_id, QUOTENAME(pc.name), QUOTENAME(rc.name)
FROM sys.foreign_key_columns f JOIN sys.columns pc ON pc.object_id = f.parent_object_id AND pc.column_id = f.parent_column_id
JOIN sys.columns rc ON rc.object_id = f.referenced_object_id AND rc.column_id = f.referenced_column_id ORDER BY f.constraint_object_id, f.constraint_column_id",
            r => (Key: r.GetInt32(0), Column: r.GetString(1), Referenced: r.GetString(2)), cancellationToken)).ToLookup(c => c.Key);
        constraints.AddRange(await QueryAsync(connection, $@"SELECT k.parent_object_id, k.object_id, k.name, QUOTENAME(k.name),
       QUOTENAME(OBJECT_SCHEMA_NAME(k.referenced_object_id)) + '.' + QUOTENAME(OBJECT_NAME(k.referenced_object_id)),
       k.delete_referential_action_desc, k.update_referential_action_desc, k.is_system_named
FROM sys.foreign_keys k JOIN sys.objects o ON o.object_id = k.parent_object_id WHERE o.is_ms_shipped = 0{only}", r =>
        {
            // Referential actions other than NO_ACTION are appended with underscores turned into
            // spaces, so a delete action of SET_NULL becomes " ON DELETE SET NULL". NO_ACTION is
            // the default and adds nothing.
            var parts = foreignColumns[r.GetInt32(1)].ToList();
            var definition = $"FOREIGN KEY ({string.Join(", ", parts.Select(p => p.Column))}) REFERENCES {r.GetString(4)} ({string.Join(", ", parts.Select(p => p.Referenced))})"
                + (r.GetString(5) == "NO_ACTION" ? "" : " ON DELETE " + r.GetString(5).Replace('_', ' '))
                + (r.GetString(6) == "NO_ACTION" ? "" : " ON UPDATE " + r.GetString(6).Replace('_', ' '));
            return (r.GetInt32(0), new DbConstraint(r.GetString(2), r.GetString(3), 'f', definition, r.GetBoolean(7)));
        }, cancellationToken, parameters));
        // The three constraint lists are merged and grouped by parent table, ready for the table
        // rows.
        var constraintsOf = constraints.ToLookup(c => c.Table, c => c.Constraint);

        // Tables are read after the lookups above, because each row pulls its columns and
        // constraints from them; a table with no entries gets empty lists.
        schema.Tables.AddRange(await QueryAsync(connection, $@"SELECT o.object_id, s.name, o.name, QUOTENAME(s.name) + '.' + QUOTENAME(o.name)
FROM sys.objects o JOIN sys.schemas s ON s.schema_id = o.schema_id WHERE o.type = 'U' AND o.is_ms_shipped = 0{only} ORDER BY o.object_id",
            r => new DbTable(r.GetString(1), r.GetString(2), r.GetString(3), null, [.. columns[r.GetInt32(0)]], [.. constraintsOf[r.GetInt32(0)]]),
            cancellationToken, parameters));

        // Reads indexes on tables and indexed views. It skips the heap (index_id 0), hypothetical
        // indexes and indexes that back primary or unique constraints, which are scripted as
        // constraints. The definition is rebuilt from the key columns, then INCLUDE columns when
        // there are any, then the filter when one is set: "CREATE UNIQUE NONCLUSTERED INDEX [IX_A]
        // ON [dbo].[T] ([A]) INCLUDE ([B]) WHERE ([A]>(0))".
        schema.Indexes.AddRange(await QueryAsync(connection, $@"SELECT i.object_id, i.index_id, s.name, o.name, i.name, QUOTENAME(i.name), i.is_unique, i.type_desc, i.filter_definition,
       QUOTENAME(s.name) + '.' + QUOTENAME(o.name)
FROM sys.indexes i JOIN sys.objects o ON o.object_id = i.object_id JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE i.index_id > 0 AND i.is_primary_key = 0 AND i.is_unique_constraint = 0 AND i.is_hypothetical = 0 AND o.type IN ('U', 'V') AND o.is_ms_shipped = 0{only}
ORDER BY i.object_id, i.index_id", r =>
        {
            var key = (r.GetInt32(0), r.GetInt32(1));
            var included = Columns(key, true);
            var definition = $"CREATE {(r.GetBoolean(6) ? "UNIQUE " : "")}{r.GetString(7)} INDEX {r.GetString(5)} ON {r.GetString(9)} ({Columns(key, false)})"
                + (included.Length == 0 ? "" : $" INCLUDE ({included})")
                + (r.IsDBNull(8) ? "" : " WHERE " + r.GetString(8));
            return new DbIndex(r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), definition);
        }, cancellationToken, parameters));

        // A one-table read ends here, with just the table, its constraints and its indexes.
        if (table is not null)
            return schema;

        // Rows where OBJECT_DEFINITION is NULL are filtered out, so the mappers can read column 4
        // as a string.
        const string Module = @"SELECT s.name, o.name, QUOTENAME(s.name) + '.' + QUOTENAME(o.name), o.type, OBJECT_DEFINITION(o.object_id)
FROM sys.objects o JOIN sys.schemas s ON s.schema_id = o.schema_id WHERE o.is_ms_shipped = 0 AND OBJECT_DEFINITION(o.object_id) IS NOT NULL AND o.type IN ";
        schema.Views.AddRange(await QueryAsync(connection, Module + "('V') ORDER BY o.object_id",
            r => new DbView(r.GetString(0), r.GetString(1), r.GetString(2), false, DatabaseSchema.Normalize(r.GetString(4))), cancellationToken));
        // o.type is a two-character code, so a procedure's 'P' comes back padded and is trimmed
        // before the comparison; FN, IF and TF rows are functions.
        schema.Routines.AddRange(await QueryAsync(connection, Module + "('P', 'FN', 'IF', 'TF') ORDER BY o.object_id",
            r => new DbRoutine(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3).Trim() == "P", DatabaseSchema.Normalize(r.GetString(4))), cancellationToken));
        // Triggers are joined to their parent object, so each carries both the parent's and its
        // own schema-qualified quoted names; the trigger takes the parent's schema.
        schema.Triggers.AddRange(await QueryAsync(connection, @"SELECT s.name, p.name, g.name, QUOTENAME(s.name) + '.' + QUOTENAME(p.name), QUOTENAME(s.name) + '.' + QUOTENAME(g.name),
       OBJECT_DEFINITION(g.object_id)
FROM sys.triggers g JOIN sys.objects p ON p.object_id = g.parent_id JOIN sys.schemas s ON s.schema_id = p.schema_id
WHERE g.is_ms_shipped = 0 AND OBJECT_DEFINITION(g.object_id) IS NOT NULL ORDER BY g.object_id",
            r => new DbTrigger(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), DatabaseSchema.Normalize(r.GetString(5))), cancellationToken));
        return schema;
    }

    /// <summary>
    /// Builds each sequence's full CREATE SEQUENCE text on the server. For caching, is_cached 0
    /// gives NO CACHE, a null cache_size gives CACHE with the server's default size, and otherwise
    /// CACHE n. With an id, only that sequence is read.
    /// </summary>
    private static async Task<List<DbSequence>> ReadSequencesAsync(DbConnection connection, int? id, CancellationToken cancellationToken)
        => await QueryAsync(connection, $@"SELECT s.name, q.name, QUOTENAME(s.name) + '.' + QUOTENAME(q.name),
       'CREATE SEQUENCE ' + QUOTENAME(s.name) + '.' + QUOTENAME(q.name) + ' AS ' + TYPE_NAME(q.user_type_id) +
       ' START WITH ' + CAST(q.start_value AS varchar(40)) + ' INCREMENT BY ' + CAST(q.increment AS varchar(40)) +
       ' MINVALUE ' + CAST(q.minimum_value AS varchar(40)) + ' MAXVALUE ' + CAST(q.maximum_value AS varchar(40)) +
       CASE WHEN q.is_cycling = 1 THEN ' CYCLE' ELSE ' NO CYCLE' END +
       CASE WHEN q.is_cached = 0 THEN ' NO CACHE' WHEN q.cache_size IS NULL THEN ' CACHE' ELSE ' CACHE ' + CAST(q.cache_size AS varchar(20)) END
FROM sys.sequences q JOIN sys.schemas s ON s.schema_id = q.schema_id{(id is null ? "" : " WHERE q.object_id = @id")} ORDER BY q.object_id",
            r => new DbSequence(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)), cancellationToken,
            id is null ? [] : [("id", (object)id.Value)]);

    public SchemaComparison Compare(DatabaseSchema source, DatabaseSchema target, PublishOptions options)
        => SqlServerSchemaCompare.Compare(source, target, options);

    public IReadOnlyList<ScriptedObject> ScriptObjects(DatabaseSchema schema) => SqlServerScripts.Script(schema);

    public string QuoteName(string name) => SqlServerSchemaCompare.Quote(name);

    /// <summary>Batches end with GO; a batch that fails rolls the transaction back (XACT_ABORT), and NOEXEC then
    /// keeps the batches after it from running.</summary>
    public ScriptStyle ScriptStyle { get; } = new("SET XACT_ABORT ON;\nBEGIN TRANSACTION;", "IF @@TRANCOUNT > 0 COMMIT TRANSACTION;\nSET NOEXEC OFF;",
        "GO", "IF @@TRANCOUNT = 0 SET NOEXEC ON;");

    public string ScriptCreateDatabase(string name) => "CREATE DATABASE " + QuoteName(name);

    /// <summary>Connections still on the database are closed first, so the drop isn't refused.</summary>
    public string ScriptDropDatabase(string name) =>
        $"IF DB_ID(N'{name.Replace("'", "''")}') IS NOT NULL BEGIN ALTER DATABASE {QuoteName(name)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE {QuoteName(name)}; END";

    public string? ScratchSettings => null;

    /// <summary>
    /// Empties the connection pool that this connection's connection string belongs to, so none of
    /// its pooled connections is reused.
    /// </summary>
    public void ClearPool(DbConnection connection) => SqlConnection.ClearPool((SqlConnection)connection);
}
