/*
 * Implements the PostgreSQL side of the driver contract over Npgsql: it opens connections, lists
 * catalog objects and their parts, scripts single objects as CREATE or DROP text, and reads a
 * whole schema in bulk for comparison. Every catalog read goes through QueryAsync, which binds
 * @name parameters, runs the command and maps each row through a delegate. Object identifiers
 * travel as the text form of the catalog oid and are parsed back to uint so they bind as the oid
 * type. The UserSchemas and NotInExtension fragments are spliced into most queries to keep system
 * schemas and extension-owned objects out.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace TordaTia.Plugin.Database;

/// <summary>
/// PostgreSQL driver on <see cref="NpgsqlConnection"/>. Catalogs are read from the
/// <c>pg_*</c> tables; scripting uses the server's own definition functions.
/// </summary>
sealed class PostgreSqlDriver : IDatabaseDriver {

    /// <summary>User schemas only — <c>pg_catalog</c>, <c>information_schema</c> and TOAST
    /// schemas are server plumbing.</summary>
    private const string UserSchemas =
        "n.nspname NOT IN ('pg_catalog', 'information_schema') "
        + @"AND n.nspname NOT LIKE 'pg\_toast%' AND n.nspname NOT LIKE 'pg\_temp%'";

    public DatabasePlatform Platform => DatabasePlatform.PostgreSql;
    /// <summary>
    /// Substituted in OpenAsync whenever the stored connection port is 0.
    /// </summary>
    public int DefaultPort => 5432;
    public string DefaultDatabase => "postgres";
    public string DefaultUser => "postgres";

    /// <summary>
    /// The database is chosen in order of precedence: the argument, then the connection's own
    /// database, then DefaultDatabase.
    /// </summary>
    public async Task<DbConnection> OpenAsync(DatabaseConnection connection, string password, string? database,
            CancellationToken cancellationToken) {
        // Npgsql reads Timeout (connecting) and CommandTimeout (per command) in seconds.
        var builder = new NpgsqlConnectionStringBuilder {
            Host = connection.Host,
            Port = connection.Port == 0 ? DefaultPort : connection.Port,
            Database = database ?? connection.Database ?? DefaultDatabase,
            Username = connection.User,
            Password = password,
            ApplicationName = DatabaseHost.ProductName,
            Timeout = 15,
            CommandTimeout = 30,
        };
        // The connection is handed to DriverCommon.OpenedAsync, and its result is returned to the
        // caller.
        return await DriverCommon.OpenedAsync(new NpgsqlConnection(builder.ConnectionString), cancellationToken);
    }

    /// <summary>
    /// The cast throws InvalidCastException if the connection did not come from this driver's
    /// OpenAsync.
    /// </summary>
    public Task<string> ServerVersionAsync(DbConnection connection, CancellationToken cancellationToken)
        => Task.FromResult("PostgreSQL " + ((NpgsqlConnection)connection).ServerVersion);

    /// <summary>
    /// Template databases and databases that refuse connections are left out, so every listed name
    /// can be passed back to OpenAsync.
    /// </summary>
    public async Task<IReadOnlyList<string>> DatabasesAsync(DbConnection connection, CancellationToken cancellationToken)
        => await QueryAsync(connection,
            "SELECT datname FROM pg_database WHERE NOT datistemplate AND datallowconn ORDER BY datname",
            r => r.GetString(0), cancellationToken);

    /// <summary>
    /// Every query chosen below returns four columns in the same order: id as oid text, display
    /// name, quoted SQL name, and a fourth column whose meaning depends on the kind. That is the
    /// relkind for pg_class objects, an empty string for routines, the owner name for schemas, and
    /// login or group for roles.
    /// </summary>
    public async Task<IReadOnlyList<CatalogObject>> ObjectsAsync(DbConnection connection, CatalogKind kind, CancellationToken cancellationToken) {
        // The Sequence arm relies on the literal "ORDER BY 2" in ObjectsByClass to splice in its
        // extra condition. Replace returns the string unchanged when there is no match, so
        // rewording that query would silently drop the filter on sequences that hang off identity
        // columns.
        string sql = kind switch {
            CatalogKind.Table => ObjectsByClass((
                "'r', 'p'")),
            CatalogKind.View => ObjectsByClass("'v', 'm'"),
            CatalogKind.Sequence => ObjectsByClass("'S'")
                .Replace("ORDER BY 2", "AND NOT EXISTS (SELECT 1 FROM pg_depend i WHERE i.objid = c.oid "
                    + "AND i.classid = 'pg_class'::regclass AND i.deptype = 'i')\nORDER BY 2"),
            CatalogKind.Procedure => ObjectsByProKind('p'),
            CatalogKind.Function => ObjectsByProKind('f'),
            CatalogKind.Schema => @"SELECT n.oid::text, n.nspname, quote_ident(n.nspname), pg_get_userbyid(n.nspowner)
FROM pg_namespace n WHERE n.nspname NOT IN ('pg_catalog', 'information_schema') "
                + @"AND n.nspname NOT LIKE 'pg\_toast%' AND n.nspname NOT LIKE 'pg\_temp%' "
                + @"AND n.nspname NOT LIKE 'pg\_%' ORDER BY 2",
            CatalogKind.Login => @"SELECT oid::text, rolname, quote_ident(rolname), CASE WHEN rolcanlogin THEN 'login' ELSE 'group' END
FROM pg_roles WHERE rolname NOT LIKE 'pg\_%' ORDER BY 2",
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
        return await QueryAsync(connection, sql, r => {
            // Materialised views come back as 'm'; the shared view kind covers them.
            var relkind = r.GetString(3);
            // Only a View request can be remapped; for example, a row with relkind "m" becomes
            // MaterializedView.
            var mapped = kind == CatalogKind.View && relkind == "m" ? CatalogKind.MaterializedView : kind;
            // The Schema and Login arms come first so that an owner name or the login/group text
            // is never tested as a relkind. A Table row with relkind "p" gets "partitioned", and
            // sequences and routines get no qualifier.
            string? qualifier = kind switch {
                CatalogKind.Schema => "owner " + relkind,
                CatalogKind.Login => relkind,
                _ when mapped == CatalogKind.MaterializedView => "materialized",
                _ when relkind == "p" => "partitioned",
                _ => null,
            };
            // CatalogObject takes kind, display name, quoted name, id, then qualifier.
            return new CatalogObject(mapped, r.GetString(1), r.GetString(2), r.GetString(0), qualifier);
        }, cancellationToken);
    }

    /// <summary>
    /// The owner's Id must be the decimal oid text produced by ObjectsAsync; uint.Parse throws
    /// FormatException for anything else, such as a column's composite id.
    /// </summary>
    public async Task<IReadOnlyList<CatalogObject>> PartsAsync(DbConnection connection, CatalogObject owner, CatalogKind kind,
            CancellationToken cancellationToken) {
        uint oid = uint.Parse(owner.Id, CultureInfo.InvariantCulture);

        switch (kind) {
            // Positive attnum skips system columns, and dropped columns still present in
            // pg_attribute are filtered out.
            case CatalogKind.Column:
                return await QueryAsync(connection, @"SELECT a.attname, format_type(a.atttypid, a.atttypmod), a.attnotnull,
       EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conrelid = a.attrelid AND k.contype = 'p' AND a.attnum = ANY (k.conkey)),
       EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conrelid = a.attrelid AND k.contype = 'f' AND a.attnum = ANY (k.conkey)),
       quote_ident(a.attname)
FROM pg_attribute a WHERE a.attrelid = @oid AND a.attnum > 0 AND NOT a.attisdropped ORDER BY a.attnum", r => {
                    // Tags are built in a fixed order, so a primary-key integer column reads "PK,
                    // integer, not null".
                    var tags = new List<string>();
                    if (r.GetBoolean(3))
                        tags.Add("PK");
                    if (r.GetBoolean(4))
                        tags.Add("FK");
                    tags.Add(r.GetString(1));
                    tags.Add(r.GetBoolean(2) ? "not null" : "null");
                    // Columns have no oid of their own, so the id is the owner's oid plus the
                    // column name, for example "16384:email". ScriptCreateAsync depends on this
                    // form not parsing as a number.
                    return new CatalogObject(CatalogKind.Column, r.GetString(0), r.GetString(5), owner.Id + ":" + r.GetString(0),
                        string.Join(", ", tags));
                }, cancellationToken, [("oid", (object)oid)]);

            case CatalogKind.Key:
            case CatalogKind.Constraint:
                // Keys cover primary, unique and foreign; constraints cover check and exclusion.
                // The two lists do not overlap, so each constraint appears under exactly one
                // folder.
                string types = kind == CatalogKind.Key ? "'p', 'u', 'f'" : "'c', 'x'";
                // Rows sort by contype first, which groups the constraints by type letter before
                // ordering them by name.
                return await QueryAsync(connection, $@"SELECT oid::text, conname, contype::text, quote_ident(conname) FROM pg_constraint
WHERE conrelid = @oid AND contype IN ({types}) ORDER BY contype, conname", r => new CatalogObject(kind, r.GetString(1), r.GetString(3), r.GetString(0),
     r.GetString(2) switch {
         "p" => "primary key",
         "u" => "unique",
         "f" => "foreign key",
         "c" => "check",
         _ => "exclusion",
     }), cancellationToken, [("oid", (object)oid)]);

            // Indexes, unlike keys, include constraint-backed ones, and their quoted name is
            // schema-qualified so it can be used directly in DROP INDEX.
            case CatalogKind.Index:
                // A primary-key index is labelled as such even though it is also unique, because
                // indisprimary is tested first.
                return await QueryAsync(connection, @"SELECT ic.oid::text, ic.relname, quote_ident(n.nspname) || '.' || quote_ident(ic.relname), i.indisprimary, i.indisunique
FROM pg_index i JOIN pg_class ic ON ic.oid = i.indexrelid JOIN pg_namespace n ON n.oid = ic.relnamespace
WHERE i.indrelid = @oid ORDER BY ic.relname", r => new CatalogObject(CatalogKind.Index, r.GetString(1), r.GetString(2), r.GetString(0),
                    r.GetBoolean(3) ? "primary key" : r.GetBoolean(4) ? "unique" : null), cancellationToken, [("oid", (object)oid)]);

            case CatalogKind.Trigger:
                // Internal triggers, which PostgreSQL creates to enforce foreign keys, are
                // excluded.
                return await QueryAsync(connection, @"SELECT oid::text, tgname, quote_ident(tgname) FROM pg_trigger WHERE tgrelid = @oid AND NOT tgisinternal ORDER BY tgname",
                    r => new CatalogObject(CatalogKind.Trigger, r.GetString(1), r.GetString(2), r.GetString(0), null), cancellationToken, [("oid", (object)oid)]);

            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }

    /// <summary>Single-object scripting, tables being rebuilt from the catalogs the way a
    /// dump does it — inline keys and constraints, then the one-line definitions of the
    /// object's own indexes.</summary>
    public async Task<string> ScriptCreateAsync(DbConnection connection, CatalogObject item, CancellationToken cancellationToken) {
        // Column ids are not numeric, so they get 0 instead of being parsed; the switch below has
        // no Column arm and throws for them anyway.
        uint oid = item.Kind == CatalogKind.Column ? 0 : uint.Parse(item.Id, CultureInfo.InvariantCulture);

        // A definition function returns NULL for an object created by an extension.
        async Task<string> definition(string sql) => (await QueryAsync(connection, sql,
            r => r.IsDBNull(0) ? "" : r.GetString(0), cancellationToken, [("oid", (object)oid)])).FirstOrDefault() ?? "";

        // The definition helper returns an empty string both for NULL and for no row, so an
        // unknown oid yields a bare suffix such as ";" rather than an exception.
        return item.Kind switch {
            CatalogKind.Table => await ScriptTableAsync(connection, item, oid, cancellationToken),
            CatalogKind.View => "CREATE VIEW " + item.SqlName + " AS\n" + (await definition("SELECT pg_get_viewdef(@oid, true)")).TrimEnd(),
            CatalogKind.MaterializedView => "CREATE MATERIALIZED VIEW " + item.SqlName + " AS\n" + (await definition("SELECT pg_get_viewdef(@oid, true)")).TrimEnd(),
            CatalogKind.Procedure or CatalogKind.Function => (await definition("SELECT pg_get_functiondef(@oid)")).TrimEnd() + ";",
            CatalogKind.Sequence => await ScriptSequenceAsync(connection, item, oid, cancellationToken),
            CatalogKind.Schema => "CREATE SCHEMA " + item.SqlName + " AUTHORIZATION "
                + await definition("SELECT quote_ident(pg_get_userbyid(nspowner)) FROM pg_namespace WHERE oid = @oid") + ";",
            CatalogKind.Index => await definition("SELECT pg_get_indexdef(@oid)") + ";",
            CatalogKind.Key or CatalogKind.Constraint =>
                await definition("SELECT 'ALTER TABLE ' || conrelid::regclass::text || ' ADD CONSTRAINT ' || quote_ident(conname) "
                    + "|| ' ' || pg_get_constraintdef(oid, true) FROM pg_constraint WHERE oid = @oid") + ";",
            CatalogKind.Trigger => await definition("SELECT pg_get_triggerdef(@oid, true)") + ";",
            CatalogKind.Login => await definition(@"SELECT 'CREATE ROLE ' || quote_ident(rolname) || ' WITH ' ||
       CASE WHEN rolcanlogin THEN 'LOGIN' ELSE 'NOLOGIN' END ||
       CASE WHEN rolsuper THEN ' SUPERUSER' ELSE '' END ||
       CASE WHEN rolcreatedb THEN ' CREATEDB' ELSE '' END ||
       CASE WHEN rolcreaterole THEN ' CREATEROLE' ELSE '' END
FROM pg_roles WHERE oid = @oid") + ";",
            _ => throw new ArgumentOutOfRangeException(nameof(item)),
        };
    }

    /// <summary>A table rebuilt from the catalogs the way a dump does it — keys,
    /// checks and exclusions inline, then the one-line definitions of the indexes
    /// no constraint created.</summary>
    private static async Task<string> ScriptTableAsync(DbConnection connection, CatalogObject table, uint oid, CancellationToken cancellationToken) {
        // Each attribute row becomes one indented column line, in attnum order; the constraint
        // lines are appended after these.
        var lines = await QueryAsync(connection, @"SELECT quote_ident(a.attname), format_type(a.atttypid, a.atttypmod), a.attnotnull, a.attidentity::text, a.attgenerated::text, pg_get_expr(d.adbin, d.adrelid)
FROM pg_attribute a LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
WHERE a.attrelid = @oid AND a.attnum > 0 AND NOT a.attisdropped ORDER BY a.attnum", r => {
            var line = new System.Text.StringBuilder("    " + r.GetString(0) + " " + r.GetString(1));
            // pg_attrdef holds a plain default or, for a generated column, the generation
            // expression, so the same value serves both cases.
            var fallback = r.IsDBNull(5) ? null : r.GetString(5);
            // attidentity is an empty string for non-identity columns, so such columns fall
            // through to the generated-column check.
            switch (r.GetString(3)) {
                case "a":
                    line.Append(" GENERATED ALWAYS AS IDENTITY");
                    break;
                case "d":
                    line.Append(" GENERATED BY DEFAULT AS IDENTITY");
                    break;
                // Identity takes precedence; a column is only checked for generation or a default
                // when it is not an identity column.
                default:
                    switch (r.GetString(4)) {
                        case "s":
                            line.Append($" GENERATED ALWAYS AS ({fallback}) STORED");
                            break;
                        case "v":
                            line.Append($" GENERATED ALWAYS AS ({fallback}) VIRTUAL");
                            break;
                        // A plain column gets DEFAULT only when pg_attrdef has an expression for
                        // it.
                        default:
                            if (fallback is not null)
                                line.Append($" DEFAULT {fallback}");
                            break;
                    }
                    break;
            }
            // NOT NULL always comes last, for example "    id integer GENERATED ALWAYS AS IDENTITY
            // NOT NULL".
            if (r.GetBoolean(2))
                line.Append(" NOT NULL");
            return line.ToString();
        }, cancellationToken, [("oid", (object)oid)]);

        // Constraints are listed as primary, unique, check, foreign, then exclusion, each group
        // ordered by name, and indented like the column lines so they sit inside the parentheses.
        lines.AddRange(await QueryAsync(connection, @"SELECT '    CONSTRAINT ' || quote_ident(conname) || ' ' || pg_get_constraintdef(oid, true) FROM pg_constraint
WHERE conrelid = @oid AND contype IN ('p', 'u', 'c', 'f', 'x')
ORDER BY CASE contype WHEN 'p' THEN 0 WHEN 'u' THEN 1 WHEN 'c' THEN 2 WHEN 'f' THEN 3 ELSE 4 END, conname",
            r => r.GetString(0), cancellationToken, [("oid", (object)oid)]));

        // pg_get_partkeydef returns NULL for a table that is not partitioned, which leaves the
        // PARTITION BY clause off.
        string? partition = (await QueryAsync(connection, "SELECT pg_get_partkeydef(@oid)",
            r => r.IsDBNull(0) ? null : r.GetString(0), cancellationToken, [("oid", (object)oid)])).FirstOrDefault();

        // Indexes that back a constraint are skipped because the inline constraint lines already
        // create them. The rest are ordered by oid and each already ends in ";".
        var indexes = await QueryAsync(connection, @"SELECT pg_get_indexdef(i.indexrelid) || ';' FROM pg_index i
WHERE i.indrelid = @oid AND NOT EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = i.indexrelid)
ORDER BY i.indexrelid", r => r.GetString(0), cancellationToken, [("oid", (object)oid)]);
        // Column and constraint lines are joined with ",\n", so no trailing comma is left before
        // the closing parenthesis.
        string create = $"CREATE TABLE {table.SqlName} (\n{string.Join(",\n", lines)}\n){(partition is null ? "" : " PARTITION BY " + partition)};";
        // Index statements follow the CREATE TABLE after a blank line, one per line.
        return indexes.Count == 0 ? create : create + "\n\n" + string.Join("\n", indexes);
    }

    /// <summary>A sequence rebuilt from its parameters, the way a dump does it.</summary>
    private static async Task<string> ScriptSequenceAsync(DbConnection connection, CatalogObject sequence,
            uint oid, CancellationToken cancellationToken)
        => (await QueryAsync(connection, @"SELECT format_type(seqtypid, NULL), seqstart::text, seqincrement::text, seqmin::text, seqmax::text, seqcache::text, seqcycle
FROM pg_sequence WHERE seqrelid = @oid", r => $@"CREATE SEQUENCE {sequence.SqlName}
    AS {r.GetString(0)}
    START WITH {r.GetString(1)}
    INCREMENT BY {r.GetString(2)}
    MINVALUE {r.GetString(3)}
    MAXVALUE {r.GetString(4)}
    CACHE {r.GetString(5)}{(r.GetBoolean(6) ? "\n    CYCLE" : "")};", cancellationToken, [("oid", (object)oid)])).FirstOrDefault() ?? "";

    /// <summary>
    /// Only these kinds have a drop statement; Column, Key, Constraint and Trigger throw
    /// ArgumentOutOfRangeException. Routines use SqlName, which carries the identity argument list,
    /// so overloads are told apart.
    /// </summary>
    public string ScriptDrop(CatalogObject item) => item.Kind switch {
        CatalogKind.Table => "DROP TABLE " + item.SqlName + ";",
        CatalogKind.View => "DROP VIEW " + item.SqlName + ";",
        CatalogKind.MaterializedView => "DROP MATERIALIZED VIEW " + item.SqlName + ";",
        CatalogKind.Procedure => "DROP PROCEDURE " + item.SqlName + ";",
        CatalogKind.Function => "DROP FUNCTION " + item.SqlName + ";",
        CatalogKind.Sequence => "DROP SEQUENCE " + item.SqlName + ";",
        CatalogKind.Schema => "DROP SCHEMA " + item.SqlName + ";",
        CatalogKind.Index => "DROP INDEX " + item.SqlName + ";",
        CatalogKind.Login => "DROP ROLE " + item.SqlName + ";",
        _ => throw new ArgumentOutOfRangeException(nameof(item)),
    };

    /// <summary>
    /// Notices raised on the connection are forwarded to the callback until the returned object is
    /// disposed.
    /// </summary>
    public IDisposable WatchMessages(DbConnection connection, Action<string> message) {
        var conn = (NpgsqlConnection)connection;
        // Routine severities pass through as bare text, while any other severity is prefixed, for
        // example "WARNING: value truncated".
        NoticeEventHandler handler = (_, e) => message(e.Notice.Severity is "NOTICE" or "INFO" or "LOG"
            ? e.Notice.MessageText
            : e.Notice.Severity + ": " + e.Notice.MessageText);
        conn.Notice += handler;
        // The closure captures the same handler instance, so disposal removes exactly the
        // subscription made here.
        return new Unsubscribe(() => conn.Notice -= handler);
    }

    /// <summary>
    /// Only server errors are described; any other exception, such as a network failure, yields
    /// null.
    /// </summary>
    public QueryError? Describe(Exception error) => error is PostgresException pg
        ? new QueryError(pg.SqlState, pg.Severity, pg.MessageText, pg.Position, pg.Detail, pg.Hint, 0, null)
        : null;

    /// <summary>Lower-case names are left alone, anything else is double-quoted.</summary>
    public string QuoteName(string name)
        => name.Length > 0 && (char.IsLower(name[0]) || name[0] == '_') && name.All(c => char.IsLower(c) || char.IsDigit(c) || c is '_' or '$')
            ? name
            : "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Whole-schema scripting is handed to PostgreSqlScripts.
    /// </summary>
    public IReadOnlyList<ScriptedObject> ScriptObjects(DatabaseSchema schema) => PostgreSqlScripts.Script(schema);

    public ScriptStyle ScriptStyle => ScriptStyle.Semicolons;

    /// <summary>
    /// Database names go through QuoteName, so a mixed-case name such as Sales is emitted as
    /// "Sales".
    /// </summary>
    public string ScriptCreateDatabase(string name) => "CREATE DATABASE " + QuoteName(name);

    /// <summary>
    /// WITH (FORCE) makes PostgreSQL terminate other sessions on the database before dropping it,
    /// and IF EXISTS makes a missing database a no-op.
    /// </summary>
    public string ScriptDropDatabase(string name) => "DROP DATABASE IF EXISTS " + QuoteName(name) + " WITH (FORCE)";

    /// <summary>Function bodies are not checked at creation, so a routine can be built
    /// before the objects its body uses.</summary>
    public string? ScratchSettings => "SET check_function_bodies = off";

    /// <summary>
    /// Npgsql clears the pool that belongs to this connection's connection string.
    /// </summary>
    public void ClearPool(DbConnection connection) => NpgsqlConnection.ClearPool((NpgsqlConnection)connection);

    /// <summary>
    /// Schema comparison is handed to PostgreSqlSchemaCompare.
    /// </summary>
    public SchemaComparison Compare(DatabaseSchema source, DatabaseSchema target, PublishOptions options)
        => PostgreSqlSchemaCompare.Compare(source, target, options);

    /// <summary>Reads the whole user-controlled namespace in bulk queries. Index and
    /// routine definitions are taken as the server renders them.</summary>
    public async Task<DatabaseSchema> ReadSchemaAsync(DbConnection connection, CancellationToken cancellationToken) {
        // The schema collections are filled in query order. Columns and constraints must be read
        // before tables, because table rows are assembled from lookups keyed by table oid.
        var schema = new DatabaseSchema();

        // Schema names exclude any pg_ prefix as well as the system and extension-owned schemas.
        schema.Schemas.AddRange(await QueryAsync(connection, $@"SELECT n.nspname FROM pg_namespace n WHERE {UserSchemas}
AND n.nspname NOT LIKE 'pg\_%' AND {ExtensionFilter("n.oid")} ORDER BY n.oid",
            r => r.GetString(0), cancellationToken));

        // plpgsql is skipped because it is installed by default.
        schema.Extensions.AddRange(await QueryAsync(connection,
            "SELECT e.extname, n.nspname FROM pg_extension e JOIN pg_namespace n ON n.oid = e.extnamespace WHERE e.extname <> 'plpgsql' ORDER BY e.oid",
            r => new DbExtension(r.GetString(0), r.GetString(1)), cancellationToken));

        // Only enums, domains and standalone composite types are read. The relkind 'c' check drops
        // the row types PostgreSQL creates for every table and view. Each row carries a ready-made
        // CREATE statement plus the enum labels as an array, which is empty for non-enum types.
        schema.Types.AddRange(await QueryAsync(connection, $@"SELECT n.nspname, t.typname, x.q, t.typtype::text,
       CASE t.typtype
           WHEN 'e' THEN 'CREATE TYPE ' || x.q || ' AS ENUM (' ||
               coalesce((SELECT string_agg(quote_literal(e.enumlabel), ', ' ORDER BY e.enumsortorder) FROM pg_enum e WHERE e.enumtypid = t.oid), '') || ')'
           WHEN 'd' THEN 'CREATE DOMAIN ' || x.q || ' AS ' || format_type(t.typbasetype, t.typtypmod) ||
               CASE WHEN t.typdefault IS NOT NULL THEN ' DEFAULT ' || t.typdefault ELSE '' END ||
               CASE WHEN t.typnotnull THEN ' NOT NULL' ELSE '' END ||
               coalesce((SELECT string_agg(' CONSTRAINT ' || quote_ident(k.conname) || ' ' || pg_get_constraintdef(k.oid, true), '' ORDER BY k.conname)
                         FROM pg_constraint k WHERE k.contypid = t.oid AND k.contype = 'c'), '')
           ELSE 'CREATE TYPE ' || x.q || ' AS (' ||
               coalesce((SELECT string_agg(quote_ident(a.attname) || ' ' || format_type(a.atttypid, a.atttypmod), ', ' ORDER BY a.attnum)
                         FROM pg_attribute a WHERE a.attrelid = t.typrelid AND a.attnum > 0 AND NOT a.attisdropped), '') || ')'
       END,
       ARRAY(SELECT e.enumlabel::text FROM pg_enum e WHERE e.enumtypid = t.oid ORDER BY e.enumsortorder)
FROM pg_type t JOIN pg_namespace n ON n.oid = t.typnamespace
CROSS JOIN LATERAL (SELECT quote_ident(n.nspname) || '.' || quote_ident(t.typname) AS q) x
WHERE (t.typtype IN ('e', 'd') OR (t.typtype = 'c' AND EXISTS (SELECT 1 FROM pg_class c WHERE c.oid = t.typrelid AND c.relkind = 'c')))
  AND {UserSchemas} AND {ExtensionFilter("t.oid")}
ORDER BY t.oid", r => new DbType(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)[0], r.GetString(4),
            r.GetFieldValue<string[]>(5)), cancellationToken));

        // Columns for every user table are read in one pass and grouped by table oid text.
        // Indexing a lookup with a missing key yields an empty sequence, so a table with no
        // matching entries gets an empty column list.
        var columns = (await QueryAsync(connection, @"SELECT a.attrelid::text, a.attname, quote_ident(a.attname), format_type(a.atttypid, a.atttypmod), a.attnotnull,
       a.attidentity::text, a.attgenerated::text, pg_get_expr(d.adbin, d.adrelid)
FROM pg_attribute a
JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace
LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
WHERE c.relkind IN ('r', 'p') AND a.attnum > 0 AND NOT a.attisdropped AND n.nspname NOT IN ('pg_catalog', 'information_schema')
  AND n.nspname NOT LIKE 'pg\_toast%' AND n.nspname NOT LIKE 'pg\_temp%'
ORDER BY a.attrelid, a.attnum", r => new { Oid = r.GetString(0), Column = new DbColumn(r.GetString(1), r.GetString(2), r.GetString(3),
            r.GetBoolean(4), r.IsDBNull(7) ? null : r.GetString(7), r.GetString(5), r.GetString(6), null, false, null) },
            cancellationToken)).ToLookup(c => c.Oid, c => c.Column);

        // Keys, checks and exclusions live on the table; only the object's own indexes
        // — those no constraint materialised — are separate objects.
        var constraints = (await QueryAsync(connection, @"SELECT k.conrelid::text, k.conname, quote_ident(k.conname), k.contype::text, pg_get_constraintdef(k.oid, true)
FROM pg_constraint k JOIN pg_class c ON c.oid = k.conrelid JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE k.contype IN ('p', 'u', 'f', 'c', 'x') AND n.nspname NOT IN ('pg_catalog', 'information_schema')
  AND n.nspname NOT LIKE 'pg\_toast%' AND n.nspname NOT LIKE 'pg\_temp%'
ORDER BY k.conrelid, k.conname", r => new { Owner = r.GetString(0), Constraint = new DbConstraint(r.GetString(1), r.GetString(2),
                r.GetString(3)[0], r.GetString(4), false) }, cancellationToken)).ToLookup(c => c.Owner, c => c.Constraint);

        // Partitions are excluded via relispartition, so only top-level and ordinary tables
        // appear. Columns and constraints are attached by matching the oid text against the two
        // lookups.
        schema.Tables.AddRange(await QueryAsync(connection, $@"SELECT c.oid::text, n.nspname, c.relname, quote_ident(n.nspname) || '.' || quote_ident(c.relname),
       pg_get_partkeydef(c.oid)
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE c.relkind IN ('r', 'p') AND NOT c.relispartition AND {UserSchemas} AND {ExtensionFilter("c.oid")}
ORDER BY c.oid", r => new DbTable(r.GetString(1), r.GetString(2), r.GetString(3),
            r.IsDBNull(4) ? null : r.GetString(4), [.. columns[r.GetString(0)]], [.. constraints[r.GetString(0)]], null), cancellationToken));

        // As in ScriptTableAsync, indexes created by a constraint are left to their table.
        schema.Indexes.AddRange(await QueryAsync(connection, $@"SELECT n.nspname, t.relname, ic.relname, quote_ident(n.nspname) || '.' || quote_ident(ic.relname),
       pg_get_indexdef(i.indexrelid)
FROM pg_index i JOIN pg_class ic ON ic.oid = i.indexrelid JOIN pg_class t ON t.oid = i.indrelid JOIN pg_namespace n ON n.oid = ic.relnamespace
WHERE {UserSchemas} AND NOT EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = i.indexrelid) AND {ExtensionFilter("t.oid")}
ORDER BY i.indexrelid", r => new DbIndex(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4)), cancellationToken));

        schema.Views.AddRange(await QueryAsync(connection, $@"SELECT n.nspname, c.relname, quote_ident(n.nspname) || '.' || quote_ident(c.relname), c.relkind = 'm', pg_get_viewdef(c.oid, true)
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE c.relkind IN ('v', 'm') AND {UserSchemas} AND {ExtensionFilter("c.oid")}
ORDER BY c.oid", r => new DbView(r.GetString(0), r.GetString(1), r.GetString(2), r.GetBoolean(3),
            DatabaseSchema.Normalize(r.GetString(4))), cancellationToken));

        // Sequences tied to a column by an internal (identity) or auto (owned-by) dependency are
        // skipped, since the column definition already produces them. Each row carries its CREATE
        // SEQUENCE text built in SQL.
        schema.Sequences.AddRange(await QueryAsync(connection, $@"SELECT n.nspname, c.relname, quote_ident(n.nspname) || '.' || quote_ident(c.relname),
       'CREATE SEQUENCE ' || quote_ident(n.nspname) || '.' || quote_ident(c.relname) || ' AS ' || format_type(s.seqtypid, NULL) ||
       ' START WITH ' || s.seqstart || ' INCREMENT BY ' || s.seqincrement || ' MINVALUE ' || s.seqmin || ' MAXVALUE ' || s.seqmax ||
       ' CACHE ' || s.seqcache || CASE WHEN s.seqcycle THEN ' CYCLE' ELSE '' END
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace JOIN pg_sequence s ON s.seqrelid = c.oid
WHERE c.relkind = 'S' AND {UserSchemas} AND {ExtensionFilter("c.oid")}
  AND NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.objid = c.oid AND d.classid = 'pg_class'::regclass AND d.deptype IN ('i', 'a'))
ORDER BY c.oid", r => new DbSequence(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)), cancellationToken));

        // Routine names include the identity argument list, for example "add(a integer, b
        // integer)", so overloads stay distinct.
        schema.Routines.AddRange(await QueryAsync(connection, $@"SELECT n.nspname, p.proname || '(' || pg_get_function_identity_arguments(p.oid) || ')',
       quote_ident(n.nspname) || '.' || quote_ident(p.proname) || '(' || pg_get_function_identity_arguments(p.oid) || ')',
       p.prokind = 'p', pg_get_functiondef(p.oid)
FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
WHERE p.prokind IN ('f', 'p') AND {UserSchemas} AND {ExtensionFilter("p.oid")}
ORDER BY p.oid", r => new DbRoutine(r.GetString(0), r.GetString(1), r.GetString(2), r.GetBoolean(3),
            DatabaseSchema.Normalize(r.GetString(4)), null), cancellationToken));

        // Internal triggers, such as those enforcing foreign keys, are left out, matching
        // PartsAsync.
        schema.Triggers.AddRange(await QueryAsync(connection, $@"SELECT n.nspname, c.relname, g.tgname, quote_ident(n.nspname) || '.' || quote_ident(c.relname),
       quote_ident(g.tgname), pg_get_triggerdef(g.oid, true)
FROM pg_trigger g JOIN pg_class c ON c.oid = g.tgrelid JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE NOT g.tgisinternal AND {UserSchemas} AND {ExtensionFilter("c.oid")}
ORDER BY g.oid", r => new DbTrigger(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
            DatabaseSchema.Normalize(r.GetString(5))), cancellationToken));

        return schema;
    }

    /// <summary>
    /// An empty column list falls back to "*". Otherwise the names go one per line; for columns id
    /// and name with a count of 100 this gives "SELECT id,\n       name\nFROM t\nLIMIT 100;".
    /// </summary>
    public string SelectTopRows(CatalogObject table, IReadOnlyList<CatalogObject> columns, int count)
        => $"SELECT {(columns.Count == 0 ? "*" : string.Join(",\n       ", columns.Select(c => c.SqlName)))}\n"
            + $"FROM {table.SqlName}\nLIMIT {count};";

    /// <summary>Executes <paramref name="sql"/> and reads every row; a named tuple list
    /// binds as <c>@name</c> placeholders. Unsigned values bind as the <c>oid</c> type.</summary>
    private static async Task<List<T>> QueryAsync<T>(DbConnection connection, string sql,
            Func<DbDataReader, T> read, CancellationToken cancellationToken,
            params (string Name, object Value)[] parameters) {
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object value) in parameters) {
            DbParameterCollection collection = command.Parameters;
            // A uint is bound explicitly as oid, because Npgsql would otherwise infer a different
            // type for it; every other value lets Npgsql infer the type.
            NpgsqlParameter parameter = value is uint u
                ? new NpgsqlParameter(name, NpgsqlTypes.NpgsqlDbType.Oid) { Value = u }
                : new NpgsqlParameter(name, value);
            collection.Add(parameter);
        }
        var rows = new List<T>();
        // Rows are read to the end and mapped through the delegate in reader order, so the list
        // keeps the query's ORDER BY.
        DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        try {
            while (await reader.ReadAsync(cancellationToken))
                rows.Add(read(reader));
        }
        finally {
            // The reader is disposed even when the delegate or ReadAsync throws, before the
            // command itself is disposed by await using.
            await reader.DisposeAsync();
        }
        return rows;
    }

    /// <summary><paramref name="relkinds"/> is a comma-separated list of quoted relkind letters.</summary>
    internal static string ObjectsByClass(string relkinds)
        => $@"SELECT c.oid::text, n.nspname || '.' || c.relname, quote_ident(n.nspname) || '.' || quote_ident(c.relname), c.relkind::text
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE c.relkind IN ({relkinds}) AND {UserSchemas} AND {string.Format(CultureInfo.InvariantCulture, NotInExtension, "c.oid")}
ORDER BY 2";

    /// <summary>
    /// The prokind character is interpolated into the SQL text and is only ever a letter supplied
    /// by this class. The fourth column is an empty string, so ObjectsAsync assigns routines no
    /// qualifier.
    /// </summary>
    internal static string ObjectsByProKind(char prokind)
        => $@"SELECT p.oid::text, n.nspname || '.' || p.proname || '(' || pg_get_function_identity_arguments(p.oid) || ')',
       quote_ident(n.nspname) || '.' || quote_ident(p.proname) || '(' || pg_get_function_identity_arguments(p.oid) || ')', ''
FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
WHERE p.prokind = '{prokind}' AND {UserSchemas} AND {string.Format(CultureInfo.InvariantCulture, NotInExtension, "p.oid")}
ORDER BY 2";

    /// <summary>Hand-written definitions carry no dependency record, so
    /// extension-installed objects filter out of a hand-built schema.</summary>
    internal static string ExtensionFilter(string column) => string.Format(CultureInfo.InvariantCulture, NotInExtension, column);

    /// <summary>
    /// Filled in through string.Format with the column holding the object's oid. A deptype of 'e'
    /// marks an object as a member of an extension.
    /// </summary>
    private const string NotInExtension = "NOT EXISTS (SELECT 1 FROM pg_depend e WHERE e.objid = {0} AND e.deptype = 'e')";

    /// <summary>Adapts a delegate into <see cref="IDisposable"/> for message unsubscription.</summary>
    private sealed class Unsubscribe(Action action) : IDisposable {
        /// <summary>
        /// Each call to Dispose runs the wrapped action again.
        /// </summary>
        public void Dispose() => action();
    }
}
