/*
 * Implements the database driver contract for MySQL and MariaDB, with the platform value given to
 * the constructor. The explorer calls DatabasesAsync, ObjectsAsync and PartsAsync, which run
 * information_schema queries through the shared QueryAsync helper and turn each row into a
 * CatalogObject. ScriptCreateAsync and ScriptDrop then build SQL from those objects' SqlName, Name
 * and Id, so the Id each listing sets has to match what the scripting code expects.
 * ReadSchemaAsync builds a DatabaseSchema for comparing and scripting. It reads column facts in
 * one query and parses each table's SHOW CREATE TABLE text with ReadTable, which also adds index
 * entries to the schema. Compare and ScriptObjects hand the schema to MySqlSchemaCompare and
 * MySqlScripts.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using MySqlConnector;
using static TordaTia.Plugin.Database.DriverCommon;

namespace TordaTia.Plugin.Database;

/// <summary>
/// MySQL and MariaDB driver on <see cref="MySqlConnection"/>. Catalogs are read from
/// <c>information_schema</c>; scripts are the server's own <c>SHOW CREATE</c> text, with the definer and
/// the storage engine left out and the database's own name taken off the names it qualifies.
/// </summary>
internal sealed partial class MySqlDriver(DatabasePlatform platform) : IDatabaseDriver
{
    /// <summary>The server's own schemas.</summary>
    private static readonly HashSet<string> SystemDatabases = new(StringComparer.OrdinalIgnoreCase)
        { "information_schema", "performance_schema", "mysql", "sys" };

    /// <summary>
    /// One class serves both platforms. ObjectsAsync checks this value to decide whether sequences
    /// can be listed.
    /// </summary>
    public DatabasePlatform Platform => platform;
    public int DefaultPort => 3306;
    /// <summary>No database: the connection opens on the server, and the explorer lists them.</summary>
    public string DefaultDatabase => "";
    public string DefaultUser => "root";

    public async Task<DbConnection> OpenAsync(DatabaseConnection connection, string? password, string? database,
        CancellationToken cancellationToken)
    {
        // The database is taken in this order: the explicit argument, then the connection's saved
        // database, then "", which opens on the server with no database. A port of 0 means 3306.
        var builder = new MySqlConnectionStringBuilder
        {
            Server = connection.Host,
            Port = (uint)(connection.Port == 0 ? DefaultPort : connection.Port),
            Database = database ?? connection.Database ?? DefaultDatabase,
            UserID = connection.User,
            Password = password,
            ApplicationName = DatabaseHost.ProductName,
            ConnectionTimeout = 15,
            DefaultCommandTimeout = 30,
            // Scripts may set and read their own @variables.
            AllowUserVariables = true,
        };
        return await OpenedAsync(new MySqlConnection(builder.ConnectionString), cancellationToken);
    }

    /// <summary>
    /// Joins the platform's display name with the VERSION() result from the first row.
    /// </summary>
    public async Task<string?> ServerVersionAsync(DbConnection connection, CancellationToken cancellationToken)
        => DatabasePlatforms.Get(platform).DisplayName + " " + (await QueryAsync(connection, "SELECT VERSION()", r => r.GetString(0), cancellationToken)).FirstOrDefault();

    /// <summary>
    /// System schemas are filtered here in the client, ignoring case, so a database named "MySQL"
    /// is also left out.
    /// </summary>
    public async Task<IReadOnlyList<string>> DatabasesAsync(DbConnection connection, CancellationToken cancellationToken)
        => (await QueryAsync(connection, "SELECT SCHEMA_NAME FROM information_schema.SCHEMATA ORDER BY SCHEMA_NAME", r => r.GetString(0), cancellationToken))
            .Where(d => !SystemDatabases.Contains(d)).ToList();

    public async Task<IReadOnlyList<CatalogObject>> ObjectsAsync(DbConnection connection, CatalogKind kind, CancellationToken cancellationToken)
    {
        // Column 0 is used as the display name, the quoted SQL name and the Id. Column 1 becomes
        // the detail text: the ENGINE for tables and NULL for the other kinds.
        CatalogObject Named(DbDataReader r) => new(kind, r.GetString(0), Quote(r.GetString(0)), r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1));
        return kind switch
        {
            CatalogKind.Table => await QueryAsync(connection, "SELECT TABLE_NAME, ENGINE FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_NAME", Named, cancellationToken),
            CatalogKind.View => await QueryAsync(connection, "SELECT TABLE_NAME, NULL FROM information_schema.VIEWS WHERE TABLE_SCHEMA = DATABASE() ORDER BY TABLE_NAME", Named, cancellationToken),
            CatalogKind.Sequence => platform == DatabasePlatform.MariaDb
                ? await QueryAsync(connection, "SELECT TABLE_NAME, NULL FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'SEQUENCE' ORDER BY TABLE_NAME", Named, cancellationToken)
                : [],
            CatalogKind.Procedure or CatalogKind.Function => await QueryAsync(connection,
                "SELECT ROUTINE_NAME, NULL FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = DATABASE() AND ROUTINE_TYPE = @type ORDER BY ROUTINE_NAME",
                Named, cancellationToken, ("type", kind == CatalogKind.Procedure ? "PROCEDURE" : "FUNCTION")),
            CatalogKind.Schema => [],
            CatalogKind.Login => await QueryAsync(connection, "SELECT CONCAT(QUOTE(User), '@', QUOTE(Host)), User, Host FROM mysql.user ORDER BY User, Host",
                r => new CatalogObject(kind, r.GetString(1) + "@" + r.GetString(2), r.GetString(0), r.GetString(0), "login"), cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }

    public async Task<IReadOnlyList<CatalogObject>> PartsAsync(DbConnection connection, CatalogObject owner, CatalogKind kind,
        CancellationToken cancellationToken)
    {
        // owner.Id is the table name, because ObjectsAsync puts the plain table name in Id. It is
        // bound as @table in every query below.
        var table = ("table", (object)owner.Id);
        switch (kind)
        {
            case CatalogKind.Column:
                // A column gets an FK tag when any KEY_COLUMN_USAGE row for it references another
                // table. Tags come out like "PK, int, not null", and the Id is "table:column".
                return await QueryAsync(connection, @"SELECT c.COLUMN_NAME, c.COLUMN_TYPE, c.IS_NULLABLE, c.COLUMN_KEY,
       EXISTS (SELECT 1 FROM information_schema.KEY_COLUMN_USAGE k WHERE k.TABLE_SCHEMA = c.TABLE_SCHEMA AND k.TABLE_NAME = c.TABLE_NAME
               AND k.COLUMN_NAME = c.COLUMN_NAME AND k.REFERENCED_TABLE_NAME IS NOT NULL)
FROM information_schema.COLUMNS c WHERE c.TABLE_SCHEMA = DATABASE() AND c.TABLE_NAME = @table ORDER BY c.ORDINAL_POSITION", r =>
                {
                    var tags = new List<string>();
                    if (r.GetString(3) == "PRI")
                        tags.Add("PK");
                    if (r.GetBoolean(4))
                        tags.Add("FK");
                    tags.Add(r.GetString(1));
                    tags.Add(r.GetString(2) == "NO" ? "not null" : "null");
                    return new CatalogObject(CatalogKind.Column, r.GetString(0), Quote(r.GetString(0)), owner.Id + ":" + r.GetString(0), string.Join(", ", tags));
                }, cancellationToken, table);

            case CatalogKind.Key:
            case CatalogKind.Constraint:
                // Keys cover primary, unique and foreign keys, and Constraint covers only CHECK.
                // The IN list is one of two fixed literals.
                string types = kind == CatalogKind.Key ? "'PRIMARY KEY', 'UNIQUE', 'FOREIGN KEY'" : "'CHECK'";
                return await QueryAsync(connection, $@"SELECT CONSTRAINT_NAME, CONSTRAINT_TYPE FROM information_schema.TABLE_CONSTRAINTS
WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table AND CONSTRAINT_TYPE IN ({types}) ORDER BY CONSTRAINT_TYPE, CONSTRAINT_NAME",
                    r => new CatalogObject(kind, r.GetString(0), Quote(r.GetString(0)), owner.Id, r.GetString(1).ToLowerInvariant()), cancellationToken, table);

            case CatalogKind.Index:
                // STATISTICS has one row per indexed column. Grouping by INDEX_NAME with
                // MIN(NON_UNIQUE) gives one row per index, and 0 means unique. Id stays the table
                // name, because ScriptCreateAsync and ScriptDrop need it for "ON table".
                return await QueryAsync(connection, @"SELECT INDEX_NAME, MIN(NON_UNIQUE) FROM information_schema.STATISTICS
WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table GROUP BY INDEX_NAME ORDER BY INDEX_NAME",
                    r => new CatalogObject(CatalogKind.Index, r.GetString(0), Quote(r.GetString(0)), owner.Id,
                        r.GetString(0) == "PRIMARY" ? "primary key" : Convert.ToInt64(r.GetValue(1), CultureInfo.InvariantCulture) == 0 ? "unique" : null),
                    cancellationToken, table);

            case CatalogKind.Trigger:
                // The detail is timing plus event in lower case, for example "before insert".
                // Unlike keys and indexes, the Id here is the trigger name.
                return await QueryAsync(connection, @"SELECT TRIGGER_NAME, CONCAT(ACTION_TIMING, ' ', EVENT_MANIPULATION) FROM information_schema.TRIGGERS
WHERE EVENT_OBJECT_SCHEMA = DATABASE() AND EVENT_OBJECT_TABLE = @table ORDER BY TRIGGER_NAME",
                    r => new CatalogObject(CatalogKind.Trigger, r.GetString(0), Quote(r.GetString(0)), r.GetString(0), r.GetString(1).ToLowerInvariant()),
                    cancellationToken, table);

            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }

    /// <summary>The server's <c>SHOW CREATE</c> text; an index is written from its columns.</summary>
    public async Task<string?> ScriptCreateAsync(DbConnection connection, CatalogObject item, CancellationToken cancellationToken)
    {
        // Uses the first row only: it removes the DEFINER clause, trims trailing whitespace and
        // adds ";". No row gives null.
        string? Shown(List<string> rows) => rows.FirstOrDefault() is { } text ? WithoutDefiner(text).TrimEnd() + ";" : null;
        switch (item.Kind)
        {
            case CatalogKind.Table:
                return Shown(await QueryAsync(connection, "SHOW CREATE TABLE " + item.SqlName, r => r.GetString(1), cancellationToken));
            case CatalogKind.View:
                return Shown(await QueryAsync(connection, "SHOW CREATE VIEW " + item.SqlName, r => r.GetString(1), cancellationToken));
            case CatalogKind.Sequence:
                return Shown(await QueryAsync(connection, "SHOW CREATE SEQUENCE " + item.SqlName, r => r.GetString(1), cancellationToken));
            case CatalogKind.Procedure or CatalogKind.Function:
                string routine = item.Kind == CatalogKind.Procedure ? "PROCEDURE" : "FUNCTION";
                // Column 2 of SHOW CREATE PROCEDURE/FUNCTION can be NULL. That becomes "", and
                // Shown then returns just ";".
                return Shown(await QueryAsync(connection, $"SHOW CREATE {routine} {item.SqlName}", r => r.IsDBNull(2) ? "" : r.GetString(2), cancellationToken));
            case CatalogKind.Trigger:
                return Shown(await QueryAsync(connection, "SHOW CREATE TRIGGER " + item.SqlName, r => r.GetString(2), cancellationToken));
            case CatalogKind.Index:
                // Rebuilds the index from its STATISTICS rows in SEQ_IN_INDEX order. A prefix
                // length in SUB_PART is appended, so column name with SUB_PART 10 becomes
                // name(10). Here item.Id is the table and item.Name is the index.
                var columns = await QueryAsync(connection, @"SELECT COLUMN_NAME, SUB_PART, NON_UNIQUE FROM information_schema.STATISTICS
WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table AND INDEX_NAME = @index ORDER BY SEQ_IN_INDEX",
                    r => (Column: Quote(r.GetString(0)) + (r.IsDBNull(1) ? "" : "(" + r.GetValue(1) + ")"), Unique: Convert.ToInt64(r.GetValue(2), CultureInfo.InvariantCulture) == 0),
                    cancellationToken, ("table", item.Id), ("index", item.Name));
                if (columns.Count == 0)
                    return null;
                string list = string.Join(", ", columns.Select(c => c.Column));
                // The index named PRIMARY is the primary key, so it is written as ALTER TABLE ...
                // ADD PRIMARY KEY. Other indexes get CREATE [UNIQUE] INDEX, with uniqueness taken
                // from the first column's row.
                return item.Name == "PRIMARY"
                    ? $"ALTER TABLE {Quote(item.Id)} ADD PRIMARY KEY ({list});"
                    : $"CREATE {(columns[0].Unique ? "UNIQUE " : "")}INDEX {item.SqlName} ON {Quote(item.Id)} ({list});";
            case CatalogKind.Login:
                return Shown(await QueryAsync(connection, "SHOW CREATE USER " + item.SqlName, r => r.GetString(0), cancellationToken));
            default:
                return null;
        }
    }

    /// <summary>
    /// Indexes need the owning table, which PartsAsync stored in Id. Kinds without a case here,
    /// such as Key, Constraint and Column, get null.
    /// </summary>
    public string? ScriptDrop(CatalogObject item) => item.Kind switch
    {
        CatalogKind.Table => "DROP TABLE " + item.SqlName + ";",
        CatalogKind.View => "DROP VIEW " + item.SqlName + ";",
        CatalogKind.Procedure => "DROP PROCEDURE " + item.SqlName + ";",
        CatalogKind.Function => "DROP FUNCTION " + item.SqlName + ";",
        CatalogKind.Sequence => "DROP SEQUENCE " + item.SqlName + ";",
        CatalogKind.Index => "DROP INDEX " + item.SqlName + " ON " + Quote(item.Id) + ";",
        CatalogKind.Login => "DROP USER " + item.SqlName + ";",
        CatalogKind.Trigger => "DROP TRIGGER " + item.SqlName + ";",
        _ => null,
    };

    /// <summary>
    /// Each error in an info message becomes one line, "Level Code: Message". Disposing the
    /// returned object removes the handler again.
    /// </summary>
    public IDisposable WatchMessages(DbConnection connection, Action<string> message)
    {
        var conn = (MySqlConnection)connection;
        MySqlInfoMessageEventHandler handler = (_, e) =>
        {
            foreach (var error in e.Errors)
                message($"{error.Level} {error.ErrorCode}: {error.Message}");
        };
        conn.InfoMessage += handler;
        return new Unsubscribe(() => conn.InfoMessage -= handler);
    }

    /// <summary>The server says where a syntax error is as "at line n" in its message.</summary>
    public QueryError? Describe(Exception error) => error is MySqlException my
        ? new QueryError(my.Number.ToString(CultureInfo.InvariantCulture), "ERROR", my.Message, 0,
            Line: AtLine().Match(my.Message) is { Success: true } m ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0,
            State: my.SqlState)
        : null;

    /// <summary>
    /// With no columns this gives SELECT *. Otherwise it puts one column per line and appends LIMIT
    /// count, for example LIMIT 200.
    /// </summary>
    public string SelectTopRows(CatalogObject table, IReadOnlyList<CatalogObject> columns, int count)
        => $"SELECT {(columns.Count == 0 ? "*" : string.Join(",\n       ", columns.Select(c => c.SqlName)))}\n"
            + $"FROM {table.SqlName}\nLIMIT {count};";

    /// <summary>Reads the database the connection is on, from <c>SHOW CREATE TABLE</c>: each column's definition,
    /// keys, checks and foreign keys as the server writes them, and the indexes it declares inside the table.</summary>
    public async Task<DatabaseSchema> ReadSchemaAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        var schema = new DatabaseSchema();
        // DATABASE() is NULL when the connection has no database. The "" then makes Unqualified
        // leave every name alone.
        string database = (await QueryAsync(connection, "SELECT DATABASE()", r => r.IsDBNull(0) ? "" : r.GetString(0), cancellationToken)).FirstOrDefault() ?? "";
        // Keyed by (table, column) so ReadTable can find a column's type, nullability, default and
        // EXTRA while it walks the SHOW CREATE lines.
        var types = (await QueryAsync(connection, @"SELECT TABLE_NAME, COLUMN_NAME, COLUMN_TYPE, IS_NULLABLE, COLUMN_DEFAULT, EXTRA
FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() ORDER BY TABLE_NAME, ORDINAL_POSITION",
            r => (Table: r.GetString(0), Column: r.GetString(1), Type: r.GetString(2), NotNull: r.GetString(3) == "NO",
                Default: r.IsDBNull(4) ? null : r.GetString(4), Extra: r.IsDBNull(5) ? "" : r.GetString(5)), cancellationToken))
            .ToDictionary(c => (c.Table, c.Column));
        // Views and sequences are listed in information_schema.TABLES too. The TABLE_TYPE read
        // here sends each row to the right branch, in creation order with the name breaking ties.
        var objects = await QueryAsync(connection, "SELECT TABLE_NAME, TABLE_TYPE FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() ORDER BY CREATE_TIME, TABLE_NAME",
            r => (Name: r.GetString(0), Type: r.GetString(1)), cancellationToken);

        foreach (var (name, type) in objects)
        {
            if (type == "SEQUENCE")
            {
                // Sequence text loses whatever TrailingEnginePattern matches and is then
                // normalized. First() requires SHOW CREATE to return a row.
                string create = (await QueryAsync(connection, "SHOW CREATE SEQUENCE " + Quote(name), r => r.GetString(1), cancellationToken)).First();
                schema.Sequences.Add(new DbSequence(database, name, Quote(name),
                    DatabaseSchema.Normalize(LocalizableRegexes.TrailingEnginePattern().Replace(create, ""))));
            }
            else if (type == "VIEW")
            {
                // Everything before "VIEW name AS " is dropped, which removes the ALGORITHM,
                // DEFINER and SQL SECURITY clauses. If that text isn't found, the whole statement
                // is kept as the query.
                string create = (await QueryAsync(connection, "SHOW CREATE VIEW " + Quote(name), r => r.GetString(1), cancellationToken)).First();
                // ALGORITHM, DEFINER and SQL SECURITY are left to the server's defaults.
                int body = create.IndexOf("VIEW " + Quote(name) + " AS ", StringComparison.Ordinal);
                string query = body < 0 ? create : create[(body + ("VIEW " + Quote(name) + " AS ").Length)..];
                // Rewritten as a plain CREATE VIEW, with this database's qualifier taken off the
                // names in the query.
                schema.Views.Add(new DbView(database, name, Quote(name), false,
                    DatabaseSchema.Normalize("CREATE VIEW " + Quote(name) + " AS " + Unqualified(query, database))));
            }
            else
            {
                string create = (await QueryAsync(connection, "SHOW CREATE TABLE " + Quote(name), r => r.GetString(1), cancellationToken)).First();
                // ReadTable returns the table and also adds the table's own index lines to
                // schema.Indexes.
                schema.Tables.Add(ReadTable(database, name, create, types, schema.Indexes));
            }
        }

        // ROUTINE_TYPE = 'PROCEDURE' comes back as a number, and Convert.ToBoolean maps 1 to true
        // and 0 to false.
        foreach (var (name, isProcedure) in await QueryAsync(connection,
                     "SELECT ROUTINE_NAME, ROUTINE_TYPE = 'PROCEDURE' FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = DATABASE() ORDER BY CREATED, ROUTINE_NAME",
                     r => (r.GetString(0), Convert.ToBoolean(r.GetValue(1), CultureInfo.InvariantCulture)), cancellationToken))
        {
            string create = (await QueryAsync(connection, $"SHOW CREATE {(isProcedure ? "PROCEDURE" : "FUNCTION")} {Quote(name)}",
                r => r.IsDBNull(2) ? "" : r.GetString(2), cancellationToken)).First();
            schema.Routines.Add(new DbRoutine(database, name, Quote(name), isProcedure, DatabaseSchema.Normalize(WithoutDefiner(create))));
        }

        foreach (var (name, table) in await QueryAsync(connection,
                     "SELECT TRIGGER_NAME, EVENT_OBJECT_TABLE FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = DATABASE() ORDER BY TRIGGER_NAME",
                     r => (r.GetString(0), r.GetString(1)), cancellationToken))
        {
            // Column 2 of SHOW CREATE TRIGGER holds the statement. The trigger keeps its table so
            // the two can be scripted together.
            string create = (await QueryAsync(connection, "SHOW CREATE TRIGGER " + Quote(name), r => r.GetString(2), cancellationToken)).First();
            schema.Triggers.Add(new DbTrigger(database, table, name, Quote(table), Quote(name), DatabaseSchema.Normalize(WithoutDefiner(create))));
        }
        return schema;
    }

    /// <summary>One table from its <c>SHOW CREATE TABLE</c> text: a line per column, key, index and constraint.</summary>
    private static DbTable ReadTable(string database, string name, string create,
        Dictionary<(string Table, string Column), (string Table, string Column, string Type, bool NotNull, string? Default, string Extra)> types,
        List<DbIndex> indexes)
    {
        var columns = new List<DbColumn>();
        var constraints = new List<DbConstraint>();
        // After the line endings are normalized, the first line is the CREATE TABLE header and the
        // last is the closing parenthesis with table options. Skip(1).Take(Length - 2) leaves only
        // the column, key and constraint lines.
        var lines = create.ReplaceLineEndings("\n").Split('\n');
        foreach (string raw in lines.Skip(1).Take(lines.Length - 2))
        {
            // The separating comma is removed so the last body line, which has none, is handled
            // like the rest.
            string line = raw.Trim().TrimEnd(',');
            if (line.StartsWith('`'))
            {
                // For the line "`a``b` int NOT NULL", end is 5 and the column is a`b. Definition
                // becomes "int NOT NULL", the rest of the line after the name.
                int end = ClosingQuote(line);
                string column = line[1..end].Replace("``", "`");
                var info = types.GetValueOrDefault((name, column));
                // auto_increment is kept only as a flag. EXTRA is kept whole when it mentions
                // GENERATED, and otherwise the value is "".
                columns.Add(new DbColumn(column, Quote(column), info.Type ?? "", info.NotNull, info.Default,
                    info.Extra.Contains("auto_increment", StringComparison.OrdinalIgnoreCase) ? "auto_increment" : null,
                    info.Extra.Contains("GENERATED", StringComparison.OrdinalIgnoreCase) ? info.Extra : "",
                    Definition: line[(end + 1)..].Trim()));
            }
            else if (line.StartsWith("PRIMARY KEY", StringComparison.Ordinal))
            {
                // The primary key is always named PRIMARY, and its definition is the whole line.
                constraints.Add(new DbConstraint("PRIMARY", "PRIMARY", 'p', line));
            }
            else if (line.StartsWith("UNIQUE KEY ", StringComparison.Ordinal))
            {
                // The name comes straight after the "UNIQUE KEY " prefix, read by NameAt.
                string key = NameAt(line, "UNIQUE KEY ".Length);
                constraints.Add(new DbConstraint(key, Quote(key), 'u', line));
            }
            else if (line.StartsWith("CONSTRAINT ", StringComparison.Ordinal))
            {
                string constraint = NameAt(line, "CONSTRAINT ".Length);
                // Cuts at the prefix length plus the length of the re-quoted name, so the
                // definition starts after the name. "CONSTRAINT `fk` FOREIGN KEY (...)" is typed
                // 'f', and anything else, such as CHECK, is typed 'c'.
                string definition = line[("CONSTRAINT ".Length + Quote(constraint).Length)..].Trim();
                constraints.Add(new DbConstraint(constraint, Quote(constraint),
                    definition.StartsWith("FOREIGN KEY", StringComparison.Ordinal) ? 'f' : 'c', Unqualified(definition, database)));
            }
            else if (LocalizableRegexes.EmbeddedIndexDdlPattern().Match(line) is { Success: true } index)
            {
                // Index lines go into the schema-wide index list under this table rather than into
                // its constraints. The index name follows the matched prefix.
                string key = NameAt(line, index.Length);
                indexes.Add(new DbIndex(database, name, key, Quote(key), line));
            }
        }
        // The engine is the server's default, and the next AUTO_INCREMENT value is the data's business.
        string options = lines[^1].Trim().TrimStart(')');
        // Removes whatever TrailingEnginePattern matches and any AUTO_INCREMENT=n, so "
        // AUTO_INCREMENT=42" disappears. Whatever is left stays as the table options, or null when
        // nothing is.
        options = AutoIncrement().Replace(LocalizableRegexes.TrailingEnginePattern().Replace(options, ""), "").Trim();
        return new DbTable(database, name, Quote(name), null, columns, constraints, options.Length == 0 ? null : options);
    }

    /// <summary>Where the backquoted name starting the line ends.</summary>
    private static int ClosingQuote(string line)
    {
        // Starts just past the opening backquote. A doubled backquote counts as an escaped one and
        // is skipped. The result is the index of the closing backquote, or the line length when
        // there isn't one.
        int at = 1;
        while (at < line.Length)
        {
            if (line[at] == '`')
            {
                if (at + 1 < line.Length && line[at + 1] == '`')
                {
                    at += 2;
                    continue;
                }
                return at;
            }
            at++;
        }
        return at;
    }

    /// <summary>The backquoted name at <paramref name="start"/>.</summary>
    private static string NameAt(string line, int start)
    {
        string rest = line[start..];
        // A backquoted name is read up to its closing quote, with doubled quotes undone. A bare
        // name ends at the first space or "(".
        return rest.StartsWith('`') ? rest[1..ClosingQuote(rest)].Replace("``", "`") : rest.Split(' ', '(')[0];
    }

    /// <summary>Names qualified with the database they are in lose the qualifier, so two databases compare alike.</summary>
    private static string Unqualified(string sql, string database) =>
        database.Length == 0 ? sql : sql.Replace(Quote(database) + ".", "", StringComparison.Ordinal);

    /// <summary>
    /// Removes " DEFINER=`user`@`host`", with doubled backquotes allowed inside either part.
    /// </summary>
    private static string WithoutDefiner(string sql) => Definer().Replace(sql, "");

    public SchemaComparison Compare(DatabaseSchema source, DatabaseSchema target, PublishOptions options)
        => MySqlSchemaCompare.Compare(source, target, options);

    public IReadOnlyList<ScriptedObject> ScriptObjects(DatabaseSchema schema) => MySqlScripts.Script(schema);

    public string QuoteName(string name) => Quote(name);

    private static string Quote(string name) => MySqlSchemaCompare.Quote(name);

    /// <summary>No BEGIN/COMMIT: the server commits each schema change as it makes it.</summary>
    public ScriptStyle ScriptStyle { get; } = new(null!, null!, Note:
        "MySQL and MariaDB commit each schema change as it is made, so it doesn't run in a transaction: if a statement fails,\n" +
        "the statements before it stay done.");

    /// <summary>
    /// Returned without a statement terminator.
    /// </summary>
    public string ScriptCreateDatabase(string name) => "CREATE DATABASE " + Quote(name);

    public string ScriptDropDatabase(string name) => "DROP DATABASE IF EXISTS " + Quote(name);

    public string? ScratchSettings => null;

    /// <summary>
    /// MySqlConnection.ClearPool empties the pool that belongs to this connection's connection
    /// string.
    /// </summary>
    public void ClearPool(DbConnection connection) => MySqlConnection.ClearPool((MySqlConnection)connection);

    /// <summary>
    /// Matches ScriptStyle's note: schema changes here can't be rolled back as a group.
    /// </summary>
    public bool TransactionalSchemaChanges => false;

    /// <summary>
    /// Describe reads the first "at line N" as the error line, and uses 0 when there is none.
    /// </summary>
    [GeneratedRegex(@"at line (\d+)")]
    private static partial Regex AtLine();

    [GeneratedRegex(@"\s+DEFINER=`(?:[^`]|``)*`@`(?:[^`]|``)*`")]
    private static partial Regex Definer();

    [GeneratedRegex(@"\s*AUTO_INCREMENT=\d+")]
    private static partial Regex AutoIncrement();
}
