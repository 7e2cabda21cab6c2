/*
 * Implements the database driver contract for Oracle, where each "database" is a schema owned by a
 * user. OpenAsync connects to host:port/service and, when a schema is named, switches the
 * session's current schema. Every catalog query filters on the Current expression, so the same SQL
 * serves whichever schema is set. Explorer listings read the ALL_* views and ScriptCreateAsync
 * asks DBMS_METADATA for DDL. ReadSchemaAsync runs a few bulk queries and joins them in memory
 * through lookups keyed by table, constraint or index name. Terminate is also installed in
 * ScriptStyle, and the private QueryAsync wrapper binds parameters by name.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Oracle.ManagedDataAccess.Client;
using static TordaTia.Plugin.Database.DriverCommon;

namespace TordaTia.Plugin.Database;

/// <summary>
/// Oracle driver on <see cref="OracleConnection"/>. A "database" here is a schema: the connection opens on the
/// service and sets its current schema. Catalogs are read from the <c>ALL_*</c> views, and the text of views,
/// routines, packages and triggers from the server's own metadata.
/// </summary>
internal sealed partial class OracleDriver : IDatabaseDriver
{
    /// <summary>The schema the connection is on.</summary>
    private const string Current = "SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA')";

    public DatabasePlatform Platform => DatabasePlatform.Oracle;
    public int DefaultPort => 1521;
    /// <summary>None: the session stays on the user's own schema.</summary>
    public string DefaultDatabase => "";
    public string DefaultUser => "system";

    /// <summary>A PL/SQL unit ends with its own semicolon and a slash alone on a line; any other statement with a semicolon.</summary>
    public static string Terminate(string statement)
    {
        // Examples: "SELECT 1;;" becomes "SELECT 1;". "CREATE PROCEDURE p AS BEGIN NULL; END"
        // becomes that text plus ";\n/". Text already ending in "\n/" is returned unchanged.
        string text = statement.TrimEnd();
        if (!PlSqlUnit().IsMatch(text))
            return text.TrimEnd(';').TrimEnd() + ";";
        if (text.EndsWith("\n/", StringComparison.Ordinal))
            return text;
        return (text.EndsWith(';') ? text : text + ";") + "\n/";
    }

    /// <summary>An upper-case plain name stays bare; anything else is double-quoted, keeping its case.</summary>
    public static string Quote(string name)
        => LocalizableRegexes.UpperOracleIdentifierPattern().IsMatch(name) ? name : "\"" + name.Replace("\"", "\"\"") + "\"";

    public async Task<DbConnection> OpenAsync(DatabaseConnection connection, string? password, string? database,
        CancellationToken cancellationToken)
    {
        // DataSource is in host:port/service form, and a port of 0 becomes 1521.
        var builder = new OracleConnectionStringBuilder
        {
            DataSource = $"{connection.Host}:{(connection.Port == 0 ? DefaultPort : connection.Port).ToString(CultureInfo.InvariantCulture)}/{connection.ServiceName}",
            UserID = connection.User,
            Password = password,
            ConnectionTimeout = 15,
        };
        var opened = new OracleConnection(builder.ConnectionString);
        // If opening fails, or switching schema fails, the connection is disposed before the
        // exception is rethrown, so the caller never gets a connection on the wrong schema.
        try
        {
            await opened.OpenAsync(cancellationToken);
            // The explicit argument wins over the saved database. Null or empty leaves the session
            // on the signed-in user's own schema.
            string? schema = database ?? connection.Database;
            if (!string.IsNullOrEmpty(schema))
            {
                await using var command = opened.CreateCommand();
                // The name is made canonical before quoting, so "hr" becomes HR and is left bare,
                // while a name that isn't a plain identifier keeps its case inside double quotes.
                command.CommandText = "ALTER SESSION SET CURRENT_SCHEMA = " + Quote(CanonicalDatabaseName(schema));
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            return opened;
        }
        catch
        {
            await opened.DisposeAsync();
            throw;
        }
    }

    /// <summary>An unquoted name is held in upper case, so that is the one spelling of it.</summary>
    public string CanonicalDatabaseName(string name)
        => LocalizableRegexes.SqlIdentifierPattern().IsMatch(name) ? name.ToUpperInvariant() : name;

    /// <summary>
    /// Taken from the open connection's ServerVersion property, with no query sent.
    /// </summary>
    public Task<string?> ServerVersionAsync(DbConnection connection, CancellationToken cancellationToken)
        => Task.FromResult<string?>("Oracle " + ((OracleConnection)connection).ServerVersion);

    /// <summary>
    /// Oracle-maintained accounts are left out, so only application schemas are listed.
    /// </summary>
    public async Task<IReadOnlyList<string>> DatabasesAsync(DbConnection connection, CancellationToken cancellationToken)
        => await QueryAsync(connection, "SELECT username FROM all_users WHERE oracle_maintained = 'N' ORDER BY username", r => r.GetString(0), cancellationToken);

    public async Task<IReadOnlyList<CatalogObject>> ObjectsAsync(DbConnection connection, CatalogKind kind, CancellationToken cancellationToken)
    {
        // Maps explorer kinds to all_objects.object_type values. Schema and Login have no entry
        // and are handled after the query.
        string? type = kind switch
        {
            CatalogKind.Table => "TABLE",
            CatalogKind.View => "VIEW",
            CatalogKind.MaterializedView => "MATERIALIZED VIEW",
            CatalogKind.Procedure => "PROCEDURE",
            CatalogKind.Function => "FUNCTION",
            CatalogKind.Sequence => "SEQUENCE",
            _ => null,
        };
        if (type is not null)
        {
            // A materialized view is listed with the views, and its container table isn't a table of its own.
            return await QueryAsync(connection, $@"SELECT o.object_name, o.object_type FROM all_objects o WHERE o.owner = {Current}
AND o.object_type IN (:type, CASE WHEN :type = 'VIEW' THEN 'MATERIALIZED VIEW' END) AND o.generated = 'N'
AND NOT (o.object_type = 'TABLE' AND EXISTS (SELECT 1 FROM all_mviews m WHERE m.owner = o.owner AND m.mview_name = o.object_name))
ORDER BY o.object_name",
                r => new CatalogObject(r.GetString(1) == "MATERIALIZED VIEW" ? CatalogKind.MaterializedView : kind, r.GetString(0), Quote(r.GetString(0)), r.GetString(0),
                    r.GetString(1) == "MATERIALIZED VIEW" ? "materialized" : null), cancellationToken, ("type", type));
        }
        return kind switch
        {
            CatalogKind.Schema => [],
            CatalogKind.Login => await QueryAsync(connection, "SELECT username, account_status FROM all_users ORDER BY username",
                r => new CatalogObject(kind, r.GetString(0), Quote(r.GetString(0)), r.GetString(0), null), cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }

    public async Task<IReadOnlyList<CatalogObject>> PartsAsync(DbConnection connection, CatalogObject owner, CatalogKind kind,
        CancellationToken cancellationToken)
    {
        // owner.Id is the table name, bound as :tab.
        var table = ("tab", (object)owner.Id);
        switch (kind)
        {
            case CatalogKind.Column:
                // PK and FK tags come from counting the column's entries in primary (P) and
                // foreign (R) constraints. TypeName gives names such as VARCHAR2(50 CHAR),
                // NUMBER(10,2), or INTEGER for a NUMBER with scale 0 and no precision, so tags
                // read like "PK, NUMBER(10), not null".
                return await QueryAsync(connection, $@"SELECT c.column_name, {TypeName}, c.nullable,
       (SELECT COUNT(*) FROM all_cons_columns k JOIN all_constraints x ON x.owner = k.owner AND x.constraint_name = k.constraint_name
        WHERE x.owner = c.owner AND x.table_name = c.table_name AND k.column_name = c.column_name AND x.constraint_type = 'P'),
       (SELECT COUNT(*) FROM all_cons_columns k JOIN all_constraints x ON x.owner = k.owner AND x.constraint_name = k.constraint_name
        WHERE x.owner = c.owner AND x.table_name = c.table_name AND k.column_name = c.column_name AND x.constraint_type = 'R')
FROM all_tab_columns c WHERE c.owner = {Current} AND c.table_name = :tab ORDER BY c.column_id", r =>
                {
                    var tags = new List<string>();
                    if (Convert.ToInt64(r.GetValue(3), CultureInfo.InvariantCulture) > 0)
                        tags.Add("PK");
                    if (Convert.ToInt64(r.GetValue(4), CultureInfo.InvariantCulture) > 0)
                        tags.Add("FK");
                    tags.Add(r.GetString(1));
                    tags.Add(r.GetString(2) == "N" ? "not null" : "null");
                    return new CatalogObject(kind, r.GetString(0), Quote(r.GetString(0)), owner.Id + ":" + r.GetString(0), string.Join(", ", tags));
                }, cancellationToken, table);

            case CatalogKind.Key:
            case CatalogKind.Constraint:
                // Keys are P, U and R. Constraints are C minus the system-named "col IS NOT NULL"
                // checks that back NOT NULL columns, which the column's "not null" tag already
                // shows.
                string types = kind == CatalogKind.Key ? "'P', 'U', 'R'" : "'C'";
                return await QueryAsync(connection, $@"SELECT constraint_name, constraint_type FROM all_constraints
WHERE owner = {Current} AND table_name = :tab AND constraint_type IN ({types}) AND NOT (constraint_type = 'C' AND generated = 'GENERATED NAME' AND search_condition_vc LIKE '% IS NOT NULL')
ORDER BY constraint_type, constraint_name",
                    r => new CatalogObject(kind, r.GetString(0), Quote(r.GetString(0)), owner.Id, r.GetString(1) switch
                    {
                        "P" => "primary key",
                        "U" => "unique",
                        "R" => "foreign key",
                        _ => "check",
                    }), cancellationToken, table);

            case CatalogKind.Index:
                // Unlike in the MySQL driver, an index's Id is the index name, because
                // ScriptCreateAsync passes Id to GET_DDL.
                return await QueryAsync(connection, $"SELECT index_name, uniqueness FROM all_indexes WHERE table_owner = {Current} AND table_name = :tab ORDER BY index_name",
                    r => new CatalogObject(kind, r.GetString(0), Quote(r.GetString(0)), r.GetString(0), r.GetString(1) == "UNIQUE" ? "unique" : null), cancellationToken, table);

            case CatalogKind.Trigger:
                // The detail is the lower-cased trigger_type, for example "before each row".
                return await QueryAsync(connection, $"SELECT trigger_name, LOWER(trigger_type) FROM all_triggers WHERE table_owner = {Current} AND table_name = :tab ORDER BY trigger_name",
                    r => new CatalogObject(kind, r.GetString(0), Quote(r.GetString(0)), r.GetString(0), r.GetString(1)), cancellationToken, table);

            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }

    /// <summary>The server's own DDL for the object (<c>DBMS_METADATA</c>).</summary>
    public async Task<string?> ScriptCreateAsync(DbConnection connection, CatalogObject item, CancellationToken cancellationToken)
    {
        // These are DBMS_METADATA object type names. Materialized views use an underscore, and
        // keys and check constraints are both CONSTRAINT.
        string? type = item.Kind switch
        {
            CatalogKind.Table => "TABLE",
            CatalogKind.View => "VIEW",
            CatalogKind.MaterializedView => "MATERIALIZED_VIEW",
            CatalogKind.Procedure => "PROCEDURE",
            CatalogKind.Function => "FUNCTION",
            CatalogKind.Sequence => "SEQUENCE",
            CatalogKind.Index => "INDEX",
            CatalogKind.Trigger => "TRIGGER",
            CatalogKind.Key => "CONSTRAINT",
            CatalogKind.Constraint => "CONSTRAINT",
            CatalogKind.Login => "USER",
            _ => null,
        };
        if (type is null)
            return null;
        // Keys and constraints carry their table as Id, so their own Name is what GET_DDL needs.
        string name = item.Kind is CatalogKind.Key or CatalogKind.Constraint ? item.Name : item.Id;
        // A user belongs to no schema, so the schema argument is NULL for logins and the current
        // schema for everything else.
        string? ddl = (await QueryAsync(connection, $"SELECT DBMS_METADATA.GET_DDL(:type, :name, {(item.Kind == CatalogKind.Login ? "NULL" : Current)}) FROM dual",
            r => r.IsDBNull(0) ? null : r.GetString(0), cancellationToken, ("type", type), ("name", name))).FirstOrDefault();
        // Whatever TrailingTriggerEnablePattern matches is removed from the end of the DDL. The
        // text then goes through Terminate so PL/SQL units end with "/".
        return ddl is null ? null : Terminate(LocalizableRegexes.TrailingTriggerEnablePattern().Replace(ddl.Trim(), ""));
    }

    /// <summary>
    /// Kinds without a case here, such as Key, Constraint and Column, get null.
    /// </summary>
    public string? ScriptDrop(CatalogObject item) => item.Kind switch
    {
        CatalogKind.Table => "DROP TABLE " + item.SqlName + ";",
        CatalogKind.View => "DROP VIEW " + item.SqlName + ";",
        CatalogKind.MaterializedView => "DROP MATERIALIZED VIEW " + item.SqlName + ";",
        CatalogKind.Procedure => "DROP PROCEDURE " + item.SqlName + ";",
        CatalogKind.Function => "DROP FUNCTION " + item.SqlName + ";",
        CatalogKind.Sequence => "DROP SEQUENCE " + item.SqlName + ";",
        CatalogKind.Index => "DROP INDEX " + item.SqlName + ";",
        CatalogKind.Login => "DROP USER " + item.SqlName + ";",
        CatalogKind.Trigger => "DROP TRIGGER " + item.SqlName + ";",
        _ => null,
    };

    public IDisposable WatchMessages(DbConnection connection, Action<string> message)
    {
        var conn = (OracleConnection)connection;
        // Each info message is passed on as its Message text. Disposing the returned object
        // removes the handler.
        OracleInfoMessageEventHandler handler = (_, e) => message(e.Message);
        conn.InfoMessage += handler;
        return new Unsubscribe(() => conn.InfoMessage -= handler);
    }

    /// <summary>The message without its ORA-nnnnn prefix, which is the code.</summary>
    public QueryError? Describe(Exception error) => error is OracleException oracle
        ? new QueryError("ORA-" + oracle.Number.ToString("D5", CultureInfo.InvariantCulture), "ERROR",
            LocalizableRegexes.OracleErrorPrefixPattern().Replace(oracle.Message, ""), 0)
        : null;

    /// <summary>
    /// With no columns this gives SELECT *. Otherwise it puts one column per line and appends FETCH
    /// FIRST count ROWS ONLY, for example FETCH FIRST 200 ROWS ONLY.
    /// </summary>
    public string SelectTopRows(CatalogObject table, IReadOnlyList<CatalogObject> columns, int count)
        => $"SELECT {(columns.Count == 0 ? "*" : string.Join(",\n       ", columns.Select(c => c.SqlName)))}\n"
            + $"FROM {table.SqlName}\nFETCH FIRST {count} ROWS ONLY;";

    /// <summary>A type as a column declares it: <c>VARCHAR2(50)</c>, <c>NUMBER(10,2)</c>, <c>TIMESTAMP(6)</c>.</summary>
    private const string TypeName = @"CASE WHEN c.data_type IN ('VARCHAR2', 'NVARCHAR2', 'CHAR', 'NCHAR', 'RAW')
           THEN c.data_type || '(' || c.char_length || CASE WHEN c.char_used = 'C' AND c.data_type IN ('VARCHAR2', 'CHAR') THEN ' CHAR' END || ')'
       WHEN c.data_type = 'NUMBER' AND c.data_precision IS NOT NULL
           THEN 'NUMBER(' || c.data_precision || CASE WHEN c.data_scale > 0 THEN ',' || c.data_scale END || ')'
       WHEN c.data_type = 'NUMBER' AND c.data_scale = 0 THEN 'INTEGER'
       ELSE c.data_type END";

    /// <summary>Reads the schema the connection is on.</summary>
    public async Task<DatabaseSchema> ReadSchemaAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        var schema = new DatabaseSchema();
        // The current schema is the owner recorded on every object read below and is the schema's
        // only entry in Schemas.
        string owner = (await QueryAsync(connection, $"SELECT {Current} FROM dual", r => r.GetString(0), cancellationToken)).First();
        schema.Schemas.Add(owner);

        // Maps (table, column) to the identity generation type, such as ALWAYS or BY DEFAULT. It
        // is used both to drop an identity column's default and to record the generation type.
        var identities = (await QueryAsync(connection, $"SELECT table_name, column_name, generation_type FROM all_tab_identity_cols WHERE owner = {Current}",
            r => (Table: r.GetString(0), Column: r.GetString(1), Kind: r.GetString(2)), cancellationToken)).ToDictionary(i => (i.Table, i.Column), i => i.Kind);
        // Hidden columns are skipped and a virtual column is marked "v". ToLookup keeps column_id
        // order within each table, and the lookup key is the table name.
        var columns = (await QueryAsync(connection, $@"SELECT c.table_name, c.column_name, {TypeName}, c.nullable, c.data_default, c.virtual_column
FROM all_tab_cols c WHERE c.owner = {Current} AND c.hidden_column = 'NO' ORDER BY c.table_name, c.column_id", r =>
        {
            string? fallback = r.IsDBNull(4) ? null : r.GetString(4).Trim();
            // An identity column's default is its sequence's NEXTVAL, which the identity clause stands for.
            string? identity = identities.GetValueOrDefault((r.GetString(0), r.GetString(1)));
            bool generated = r.GetString(5) == "YES";
            return (Table: r.GetString(0), Column: new DbColumn(r.GetString(1), Quote(r.GetString(1)), r.GetString(2), r.GetString(3) == "N",
                identity is null ? fallback : null, identity ?? "", generated ? "v" : ""));
        }, cancellationToken)).ToLookup(c => c.Table, c => c.Column);

        // Quoted column names per constraint name, in key position order. Both the constraint's
        // own columns and the columns of a referenced key come from here.
        var keyColumns = (await QueryAsync(connection, $"SELECT constraint_name, column_name FROM all_cons_columns WHERE owner = {Current} ORDER BY constraint_name, position",
            r => (Name: r.GetString(0), Column: Quote(r.GetString(1))), cancellationToken)).ToLookup(c => c.Name, c => c.Column);
        // BIN$ names are dropped-table leftovers in the recycle bin. The same generated NOT NULL
        // checks as in PartsAsync are left out, and the last flag marks system-generated
        // constraint names.
        var constraints = (await QueryAsync(connection, $@"SELECT c.table_name, c.constraint_name, c.constraint_type, c.search_condition_vc, r.table_name, r.constraint_name, c.delete_rule, c.generated
FROM all_constraints c LEFT JOIN all_constraints r ON r.owner = c.r_owner AND r.constraint_name = c.r_constraint_name
WHERE c.owner = {Current} AND c.constraint_type IN ('P', 'U', 'R', 'C') AND c.table_name NOT LIKE 'BIN$%'
  AND NOT (c.constraint_type = 'C' AND c.generated = 'GENERATED NAME' AND c.search_condition_vc LIKE '% IS NOT NULL')
ORDER BY c.table_name, c.constraint_name", r =>
        {
            string name = r.GetString(1);
            // An ILookup returns an empty sequence for a missing key, so a constraint with no
            // column rows gets an empty list instead of an error.
            string list = string.Join(", ", keyColumns[name]);
            (char type, string definition) = r.GetString(2) switch
            {
                "P" => ('p', $"PRIMARY KEY ({list})"),
                "U" => ('u', $"UNIQUE ({list})"),
                "R" => ('f', $"FOREIGN KEY ({list}) REFERENCES {Quote(r.GetString(4))} ({string.Join(", ", keyColumns[r.GetString(5)])})"
                             + (r.GetString(6) == "NO ACTION" ? "" : " ON DELETE " + r.GetString(6))),
                _ => ('c', $"CHECK ({r.GetString(3)})"),
            };
            return (Table: r.GetString(0), Constraint: new DbConstraint(name, Quote(name), type, definition, r.GetString(7) == "GENERATED NAME"));
        }, cancellationToken)).ToLookup(c => c.Table, c => c.Constraint);

        // Nested, secondary, recycle-bin, index-organized-structure and materialized-view
        // container tables are skipped. Columns and constraints are attached by table name, and
        // empty when there are none.
        schema.Tables.AddRange(await QueryAsync(connection, $@"SELECT t.table_name FROM all_tables t WHERE t.owner = {Current} AND t.nested = 'NO' AND t.secondary = 'N'
AND t.table_name NOT LIKE 'BIN$%' AND t.iot_type IS NULL
AND NOT EXISTS (SELECT 1 FROM all_mviews m WHERE m.owner = t.owner AND m.mview_name = t.table_name) ORDER BY t.table_name",
            r => new DbTable(owner, r.GetString(0), Quote(r.GetString(0)), null, [.. columns[r.GetString(0)]], [.. constraints[r.GetString(0)]]), cancellationToken));

        // Index columns in position order, with " DESC" added for descending ones.
        var indexColumns = (await QueryAsync(connection, $@"SELECT c.index_name, c.column_name, c.descend FROM all_ind_columns c WHERE c.index_owner = {Current}
ORDER BY c.index_name, c.column_position", r => (Name: r.GetString(0), Column: Quote(r.GetString(1)) + (r.GetString(2) == "DESC" ? " DESC" : "")), cancellationToken))
            .ToLookup(c => c.Name, c => c.Column);
        // Indexes a key made come and go with the key.
        schema.Indexes.AddRange(await QueryAsync(connection, $@"SELECT i.table_name, i.index_name, i.uniqueness FROM all_indexes i WHERE i.owner = {Current}
AND i.index_type IN ('NORMAL', 'BITMAP') AND i.table_name NOT LIKE 'BIN$%'
AND NOT EXISTS (SELECT 1 FROM all_constraints c WHERE c.owner = i.table_owner AND c.index_name = i.index_name AND c.constraint_type IN ('P', 'U'))
ORDER BY i.index_name", r => new DbIndex(owner, r.GetString(0), r.GetString(1), Quote(r.GetString(1)),
            $"CREATE {(r.GetString(2) == "UNIQUE" ? "UNIQUE " : "")}INDEX {Quote(r.GetString(1))} ON {Quote(r.GetString(0))} ({string.Join(", ", indexColumns[r.GetString(1)])})"),
            cancellationToken));

        // Sequences that back identity columns are skipped because the identity clause recreates
        // them. For example, increment 1, min 1, max 9999, cycle N, cache 20 gives "... INCREMENT
        // BY 1 MINVALUE 1 MAXVALUE 9999 NOCYCLE CACHE 20", and cache 0 gives NOCACHE.
        schema.Sequences.AddRange(await QueryAsync(connection, $@"SELECT s.sequence_name, s.min_value, s.max_value, s.increment_by, s.cycle_flag, s.cache_size
FROM all_sequences s WHERE s.sequence_owner = {Current} AND NOT EXISTS (SELECT 1 FROM all_tab_identity_cols i WHERE i.owner = s.sequence_owner AND i.sequence_name = s.sequence_name)
ORDER BY s.sequence_name", r => new DbSequence(owner, r.GetString(0), Quote(r.GetString(0)),
            $"CREATE SEQUENCE {Quote(r.GetString(0))} INCREMENT BY {r.GetValue(3)} MINVALUE {r.GetValue(1)} MAXVALUE {r.GetValue(2)} {(r.GetString(4) == "Y" ? "CYCLE" : "NOCYCLE")} "
            + (Convert.ToDecimal(r.GetValue(5), CultureInfo.InvariantCulture) == 0 ? "NOCACHE" : "CACHE " + r.GetValue(5))), cancellationToken));

        // A NULL text_vc gives a view with an empty body after "AS".
        schema.Views.AddRange(await QueryAsync(connection, $"SELECT view_name, text_vc FROM all_views WHERE owner = {Current} ORDER BY view_name",
            r => new DbView(owner, r.GetString(0), Quote(r.GetString(0)), false,
                DatabaseSchema.Normalize($"CREATE VIEW {Quote(r.GetString(0))} AS\n{(r.IsDBNull(1) ? "" : r.GetString(1))}")), cancellationToken));

        // A routine's text is its source lines after CREATE; a package body is kept apart from its specification.
        var sources = (await QueryAsync(connection, $@"SELECT name, type, text FROM all_source WHERE owner = {Current}
AND type IN ('PROCEDURE', 'FUNCTION', 'PACKAGE', 'PACKAGE BODY', 'TRIGGER') ORDER BY name, type, line",
            r => (Key: (Name: r.GetString(0), Type: r.GetString(1)), Text: r.IsDBNull(2) ? "" : r.GetString(2)), cancellationToken))
            .GroupBy(s => s.Key, s => s.Text);
        // Only triggers on tables are kept, mapped by trigger name to their table.
        var triggers = (await QueryAsync(connection, $"SELECT trigger_name, table_name FROM all_triggers WHERE owner = {Current} AND base_object_type = 'TABLE'",
            r => (Name: r.GetString(0), Table: r.IsDBNull(1) ? "" : r.GetString(1)), cancellationToken)).ToDictionary(t => t.Name, t => t.Table);
        foreach (var source in sources)
        {
            // all_source lines begin at the unit keyword, as in "PROCEDURE p ...". The group's
            // lines are concatenated in line order and prefixed with "CREATE ".
            string definition = DatabaseSchema.Normalize("CREATE " + string.Concat(source));
            var (name, type) = source.Key;
            if (type == "TRIGGER")
            {
                // A trigger missing from the map, because it is not on a table, is skipped.
                if (triggers.TryGetValue(name, out string? on))
                    schema.Triggers.Add(new DbTrigger(owner, on, name, Quote(on), Quote(name), definition));
            }
            else
            {
                // Packages and package bodies are stored as routines with isProcedure false and
                // their type as the extra tag. Functions get a null tag.
                schema.Routines.Add(new DbRoutine(owner, name, Quote(name), type == "PROCEDURE", definition,
                    type is "PACKAGE" or "PACKAGE BODY" ? type : null));
            }
        }
        return schema;
    }

    public SchemaComparison Compare(DatabaseSchema source, DatabaseSchema target, PublishOptions options)
        => OracleSchemaCompare.Compare(source, target, options);

    public IReadOnlyList<ScriptedObject> ScriptObjects(DatabaseSchema schema) => OracleScripts.Script(schema);

    public string QuoteName(string name) => Quote(name);

    /// <summary>Oracle commits each schema change as it makes it, and a PL/SQL unit ends with a slash.</summary>
    public ScriptStyle ScriptStyle { get; } = new(null!, null!, Note:
        "Oracle commits each schema change as it is made, so it doesn't run in a transaction: if a statement fails,\n" +
        "the statements before it stay done.") { Terminate = Terminate };

    /// <summary>A schema is a user that can't sign in.</summary>
    public string ScriptCreateDatabase(string name) => "CREATE USER " + Quote(CanonicalDatabaseName(name)) + " NO AUTHENTICATION";

    /// <summary>
    /// CASCADE drops the user together with every object in its schema.
    /// </summary>
    public string ScriptDropDatabase(string name) => "DROP USER " + Quote(CanonicalDatabaseName(name)) + " CASCADE";

    public string? ScratchSettings => null;

    public void ClearPool(DbConnection connection) => OracleConnection.ClearPool((OracleConnection)connection);

    public bool TransactionalSchemaChanges => false;

    /// <summary>
    /// ODP.NET binds by position unless BindByName is set. With it set, a name used more than once,
    /// such as :type, takes a single value.
    /// </summary>
    private static Task<List<T>> QueryAsync<T>(DbConnection connection, string sql, Func<DbDataReader, T> read,
        CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
        => DriverCommon.QueryAsync(connection, command => ((OracleCommand)command).BindByName = true, sql, read, cancellationToken, parameters);

    /// <summary>
    /// Matches at the start, ignoring case: CREATE, an optional OR REPLACE, an optional EDITIONABLE
    /// or NONEDITIONABLE, then PROCEDURE, FUNCTION, PACKAGE (which also covers PACKAGE BODY),
    /// TRIGGER or TYPE BODY.
    /// </summary>
    [GeneratedRegex(@"^\s*CREATE\s+(?:OR\s+REPLACE\s+)?(?:(?:NON)?EDITIONABLE\s+)?(?:PROCEDURE|FUNCTION|PACKAGE|TRIGGER|TYPE\s+BODY)\b", RegexOptions.IgnoreCase)]
    private static partial Regex PlSqlUnit();
}
