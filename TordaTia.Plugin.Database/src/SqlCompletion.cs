/*
 * Produces completion items for a SQL query editor at a caret offset. CompleteAsync finds the
 * start of the word being typed and tokenizes the whole text. It gives up inside strings and
 * comments, then picks the statement around the caret and classifies the tokens before the caret
 * with ContextOf. Depending on that context it offers statement keywords, tables and views with
 * schemas, procedures, or the columns of the tables the statement names followed by functions and
 * keywords. Catalog objects come from the optional ISqlCatalog. Inserted names pass through Quote
 * so they are valid identifiers on the chosen platform.
 */
namespace TordaTia.Plugin.Database;

using System.Text.RegularExpressions;
using TordaTia.Sdk;

/// <summary>
/// Context-aware completion for the query editor: catalog names at the right
/// position (after FROM/JOIN → tables, after schema. → its objects, after column positions →
/// columns of the referenced tables, after EXEC → procedures), else keywords and functions.
/// Token based, so inside strings and comments nothing is offered.
/// </summary>
internal static partial class SqlCompletion
{
    /// <summary>
    /// Start means no tokens precede the caret in its statement. AfterName means an item such as a
    /// table name or an operand was just completed, so a keyword is the likely next word.
    /// </summary>
    private enum Context { Start, Tables, Procedures, Columns, AfterName }

    /// <summary>
    /// Words after which a table name is expected. TableReferences also uses them, but only FROM
    /// keeps a comma-separated list open.
    /// </summary>
    private static readonly HashSet<string> TableClauses = new(StringComparer.OrdinalIgnoreCase)
        { "FROM", "JOIN", "INTO", "UPDATE", "TABLE" };
    private static readonly HashSet<string> ProcedureClauses = new(StringComparer.OrdinalIgnoreCase)
        { "EXEC", "EXECUTE", "CALL" };
    /// <summary>
    /// Words after which a column, expression or function is expected.
    /// </summary>
    private static readonly HashSet<string> ColumnClauses = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "WHERE", "ON", "AND", "OR", "SET", "BY", "HAVING", "WHEN", "THEN", "ELSE",
        "CASE", "NOT", "IN", "LIKE", "BETWEEN", "IS", "DISTINCT", "RETURNING", "VALUES", "TOP",
    };
    /// <summary>
    /// Words that cannot be read as a table alias; in TableReferences they also close a FROM list.
    /// AS is listed but is skipped over rather than ending the list.
    /// </summary>
    private static readonly HashSet<string> NotAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "WHERE", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "ON", "GROUP", "ORDER",
        "HAVING", "LIMIT", "OFFSET", "UNION", "EXCEPT", "INTERSECT", "SET", "VALUES", "SELECT", "USING",
        "WITH", "NATURAL", "LATERAL", "RETURNING", "WINDOW", "FOR", "OUTPUT", "DEFAULT", "AS",
    };
    /// <summary>
    /// Offered only at the start of a statement; multi-word entries become one item each.
    /// </summary>
    private static readonly string[] StatementKeywords =
        ["SELECT", "INSERT INTO", "UPDATE", "DELETE FROM", "WITH", "CREATE", "ALTER", "DROP",
            "TRUNCATE TABLE", "BEGIN", "COMMIT", "ROLLBACK"];
    private static readonly string[] ClauseKeywords =
        ["FROM", "WHERE", "JOIN", "INNER JOIN", "LEFT JOIN", "RIGHT JOIN", "FULL JOIN", "CROSS JOIN",
            "ON", "AND", "OR", "NOT", "IN", "EXISTS", "IS NULL", "IS NOT NULL", "LIKE", "BETWEEN",
            "AS", "DISTINCT", "GROUP BY", "ORDER BY", "HAVING", "UNION", "UNION ALL", "CASE",
            "WHEN", "THEN", "ELSE", "END", "ASC", "DESC", "NULL", "VALUES", "SET"];
    private static readonly string[] Functions =
        ["COUNT", "SUM", "AVG", "MIN", "MAX", "COALESCE", "NULLIF", "CAST", "UPPER", "LOWER",
            "SUBSTRING", "TRIM", "REPLACE", "ROUND", "ABS", "CONCAT", "CURRENT_TIMESTAMP",
            "CURRENT_DATE", "ROW_NUMBER", "RANK", "DENSE_RANK", "LAG", "LEAD"];

    /// <summary>
    /// The caret offset may be out of range and is clamped first. The partial word before it is
    /// excluded from the context so that "FROM Or|" is classified like "FROM |".
    /// </summary>
    public static async Task<IReadOnlyList<CompletionItem>> CompleteAsync(string text, int offset,
        DatabasePlatform platform, ISqlCatalog? catalog, CancellationToken cancellationToken)
    {
        offset = Math.Clamp(offset, 0, text.Length);
        var wordStart = offset;
        while (wordStart > 0 && IsWordPart(text[wordStart - 1])) wordStart--;

        var tokens = SqlLexer.Tokenize(text, platform);
        if (tokens.Any(t => t.Kind is SqlTokenKind.String or SqlTokenKind.Comment && t.Offset < wordStart && (wordStart < t.End
                || (t.Kind == SqlTokenKind.Comment && !t.Text.StartsWith("/*", StringComparison.Ordinal) && wordStart == t.End))))
            return []; // inside strings and comments nothing is offered

        var statement = StatementAt(text, tokens, platform, wordStart);
        // Only tokens ending at or before the word start count as context. With no statement found
        // the list is empty, which yields the Start context.
        var before = (statement?.Tokens.Where(t => t.End <= wordStart).ToList()) ?? [];
        // The catalog is asked for its objects once per call; without a catalog every
        // catalog-based list is empty.
        IReadOnlyList<SqlCatalogEntry> entries = catalog == null
            ? [] : await catalog.ObjectsAsync(cancellationToken);
        var items = new List<CompletionItem>();

        // After a dot only qualified members are offered, never keywords, even when nothing
        // resolves.
        if (before.Count > 0 && before[^1].IsSymbol("."))
        {
            var qualifier = QualifierBefore(before);
            if (qualifier.Count > 0 && catalog != null)
                items.AddRange(await QualifiedAsync(qualifier, statement!, before, entries, catalog, platform, cancellationToken));
            return items;
        }

        var context = ContextOf(before);
        switch (context)
        {
            case Context.Start:
                items.AddRange(Keywords(StatementKeywords.Concat(PlatformKeywords(platform, context))));
                break;
            case Context.Tables:
                items.AddRange(Objects(entries, catalog, platform, SqlEntryKind.Table, SqlEntryKind.View));
                items.AddRange(Schemas(entries, platform));
                break;
            case Context.Procedures:
                items.AddRange(Objects(entries, catalog, platform, SqlEntryKind.Procedure));
                items.AddRange(Schemas(entries, platform));
                break;
            case Context.Columns or Context.AfterName:
                // References come from the whole statement, including tokens after the caret, so
                // "SELECT | FROM Orders" still offers the columns of Orders.
                var references = TableReferences(statement!);
                var insertTarget = InsertTarget(before);
                if (catalog != null)
                {
                    // Inside the column list of INSERT INTO t (...) only the columns of t are
                    // offered, not those of other referenced tables.
                    var targets = insertTarget != null
                        ? new List<TableReference> { new(insertTarget, null) } : references;
                    foreach (var reference in targets)
                    {
                        // References the catalog doesn't know, such as CTE names, are skipped
                        // silently.
                        var entry = Find(entries, reference.Name, catalog.DefaultSchema);
                        if (entry == null) continue;
                        foreach (var column in await catalog.ColumnsAsync(entry, cancellationToken))
                            items.Add(Column(column, entry.Name, platform));
                    }
                }
                // After a completed name, keywords are placed before the columns so that the
                // likely next word leads the list.
                if (context == Context.AfterName)
                    items.InsertRange(0, Keywords(ClauseKeywords.Concat(PlatformKeywords(platform, context))));
                else
                {
                    // In a column position the order is columns, catalog functions, built-in
                    // functions, then keywords.
                    items.AddRange(Objects(entries, catalog, platform, SqlEntryKind.Function));
                    items.AddRange(Functions.Concat(PlatformFunctions(platform))
                        .Select(f => new CompletionItem(f, CompletionItemKind.Function) { Detail = "built-in function" }));
                    items.AddRange(Keywords(ClauseKeywords.Concat(PlatformKeywords(platform, context))));
                }
                break;
        }

        return items;
    }

    /// <summary>
    /// The Start context adds statement-starting words; every other context adds clause words.
    /// Overlaps with the shared lists, such as BEGIN on SQLite, are removed later by Keywords.
    /// </summary>
    private static IEnumerable<string> PlatformKeywords(DatabasePlatform platform, Context context) => platform switch
    {
        DatabasePlatform.SqlServer when context == Context.Start => ["EXEC", "DECLARE", "SET", "PRINT", "IF", "MERGE", "USE"],
        DatabasePlatform.SqlServer => ["TOP", "OUTPUT"],
        DatabasePlatform.PostgreSql when context == Context.Start => ["CALL", "EXPLAIN", "DO"],
        DatabasePlatform.PostgreSql => ["LIMIT", "OFFSET", "RETURNING", "ILIKE"],
        DatabasePlatform.MySql or DatabasePlatform.MariaDb when context == Context.Start => ["CALL", "SHOW", "USE", "DESCRIBE", "DELIMITER"],
        DatabasePlatform.MySql or DatabasePlatform.MariaDb => ["LIMIT", "OFFSET"],
        DatabasePlatform.Sqlite when context == Context.Start => ["PRAGMA", "ATTACH", "DETACH", "VACUUM", "ANALYZE", "EXPLAIN", "BEGIN", "COMMIT", "REPLACE"],
        DatabasePlatform.Sqlite => ["LIMIT", "OFFSET", "RETURNING", "GLOB", "AUTOINCREMENT", "WITHOUT ROWID", "STRICT"],
        _ => [],
    };

    /// <summary>
    /// Platforms without their own arm get a small standard set.
    /// </summary>
    private static IEnumerable<string> PlatformFunctions(DatabasePlatform platform) => platform switch
    {
        DatabasePlatform.SqlServer => ["GETDATE", "SYSUTCDATETIME", "ISNULL", "LEN", "DATEADD", "DATEDIFF", "DATEPART", "FORMAT", "STRING_AGG", "NEWID", "CONVERT", "TRY_CAST"],
        DatabasePlatform.PostgreSql => ["NOW", "LENGTH", "DATE_TRUNC", "EXTRACT", "STRING_AGG", "ARRAY_AGG", "GEN_RANDOM_UUID", "TO_CHAR", "GENERATE_SERIES"],
        DatabasePlatform.MySql or DatabasePlatform.MariaDb => ["NOW", "IFNULL", "LENGTH", "DATE_ADD", "DATEDIFF", "DATE_FORMAT", "GROUP_CONCAT", "UUID", "JSON_EXTRACT"],
        DatabasePlatform.Sqlite => ["IFNULL", "LENGTH", "SUBSTR", "INSTR", "PRINTF", "DATE", "TIME", "DATETIME", "JULIANDAY", "STRFTIME", "UNIXEPOCH", "GROUP_CONCAT", "TYPEOF", "RANDOM", "LAST_INSERT_ROWID", "CHANGES", "TOTAL_CHANGES", "JSON_EXTRACT", "JSON_OBJECT", "JSON_ARRAY", "IIF", "GLOB"],
        _ => ["CHAR_LENGTH", "EXTRACT"],
    };

    /// <summary>
    /// Takes the last statement whose first token begins before the caret.
    /// </summary>
    private static SqlStatement? StatementAt(string text, IReadOnlyList<SqlToken> tokens, DatabasePlatform platform, int offset)
    {
        var statement = SqlLexer.Split(text, tokens, platform).LastOrDefault(s => s.First.Offset < offset);
        if (statement == null) return null;
        // If a terminator (";", a directive, a delimiter, or GO on SQL Server) lies between this
        // statement's last token and the caret, and no statement token sits at or after the caret,
        // the caret begins a new, empty statement and null is returned.
        var end = statement.Tokens[^1].End;
        // a later token before the completion point means the statement was ended there
        if (tokens.Any(t => t.Offset >= end && t.Offset < offset && (t.IsSymbol(";") || t.Kind == SqlTokenKind.Directive
            || t.Kind == SqlTokenKind.Delimiter || platform == DatabasePlatform.SqlServer && t.Is("GO")))
            && !statement.Tokens.Any(t => t.Offset >= offset))
            return null;
        return statement;
    }

    /// <summary>
    /// Walks back from the token before the trailing dot, collecting dotted name parts. For
    /// "dbo.Orders." the tokens [dbo, ., Orders, .] give ["dbo", "Orders"]. If the token before the
    /// dot is not a name, the result is empty.
    /// </summary>
    private static List<string> QualifierBefore(List<SqlToken> before)
    {
        var parts = new List<string>();
        var i = before.Count - 2;
        while (i >= 0 && before[i].IsName)
        {
            parts.Insert(0, before[i].Value);
            if (i >= 2 && before[i - 1].IsSymbol("."))
                i -= 2;
            else
                break;
        }
        return parts;
    }

    /// <summary>
    /// The last clause word before the caret decides the context; with none at all the position is
    /// treated as a column position.
    /// </summary>
    private static Context ContextOf(List<SqlToken> before)
    {
        if (before.Count == 0) return Context.Start;
        string? clause = null;
        var clauseIndex = -1;
        for (var i = 0; i < before.Count; i++)
        {
            var t = before[i];
            if (t.Kind != SqlTokenKind.Word) continue;
            if (TableClauses.Contains(t.Text) || ProcedureClauses.Contains(t.Text) || ColumnClauses.Contains(t.Text))
            {
                clause = t.Text.ToUpperInvariant();
                clauseIndex = i;
            }
        }
        if (clause == null) return Context.Columns;
        var last = before[^1];
        // After a table clause: inside an INSERT column list gives Columns; directly after the
        // clause or after a comma gives Tables ("FROM a, |"); otherwise AfterName ("FROM Orders
        // |").
        if (TableClauses.Contains(clause))
            return InsertTarget(before) != null ? Context.Columns
                : clauseIndex == before.Count - 1 || last.IsSymbol(",")
                ? Context.Tables : Context.AfterName;
        // After EXEC-type words only the very next position takes procedures; later positions are
        // arguments.
        if (ProcedureClauses.Contains(clause))
            return clauseIndex == before.Count - 1 ? Context.Procedures : Context.Columns;
        // After a column clause, a name, number or ")" as the last token ends an operand ("WHERE x
        // |" gives AfterName). Operators or commas keep it a column position ("WHERE x = |").
        return clauseIndex == before.Count - 1 || (!last.IsName && last.Kind != SqlTokenKind.Number && !last.IsSymbol(")"))
            ? Context.Columns
            : Context.AfterName;
    }

    /// <summary>
    /// Scans back and stops at ")", VALUES or SELECT, since these end a column list. The first "("
    /// found decides; index 0 is never examined.
    /// </summary>
    private static List<string>? InsertTarget(List<SqlToken> before)
    {
        // INSERT INTO table (col, col |) → columns of that table
        for (var i = before.Count - 1; i >= 1; i--)
        {
            if (before[i].IsSymbol(")") || before[i].Is("VALUES") || before[i].Is("SELECT")) break;
            if (before[i].IsSymbol("(") && i >= 2)
            {
                var end = i - 1;
                var parts = new List<string>();
                // Reads the dotted name before "(". For "INSERT INTO s.t (a, |" this yields ["s",
                // "t"], accepted because INTO precedes s.
                while (end >= 0 && before[end].IsName)
                {
                    parts.Insert(0, before[end].Value);
                    if (end >= 2 && before[end - 1].IsSymbol(".")) end -= 2;
                    else break;
                }
                return parts.Count > 0 && end >= 1 && before[end - 1].Is("INTO") ? parts : null;
            }
        }
        return null;
    }

    /// <summary>
    /// Name holds the dotted parts in order; Alias is null when none follows.
    /// </summary>
    private sealed record TableReference(List<string> Name, string? Alias);

    /// <summary>
    /// A flat scan over all statement tokens, so table clauses inside subqueries contribute too.
    /// </summary>
    private static List<TableReference> TableReferences(SqlStatement statement)
    {
        var tokens = statement.Tokens;
        var references = new List<TableReference>();
        var inList = false;
        for (var i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            // FROM opens a list that continues across commas; JOIN, INTO, UPDATE and TABLE read
            // one name each and close the list.
            if (t.Kind == SqlTokenKind.Word && TableClauses.Contains(t.Text))
                inList = t.Is("FROM");
            else if (inList && t.IsSymbol(","))
            { /* still in the FROM list */ }
            else if (t.Kind != SqlTokenKind.Word || !NotAliases.Contains(t.Text) || t.Is("AS"))
                continue;
            else
            {
                // Any other NotAliases word ends the FROM list; ordinary words and symbols are
                // passed over.
                inList = false;
                continue;
            }

            var index = i + 1;
            var name = SqlStatements.ReadName(tokens, ref index);
            if (name == null) continue;
            string? alias = null;
            // An optional AS is skipped; the next name is an alias unless it is a NotAliases word.
            // "FROM Orders o, Customers AS c WHERE" gives (Orders, o) and (Customers, c).
            if (index < tokens.Count && tokens[index].Is("AS")) index++;
            if (index < tokens.Count && tokens[index].IsName && !NotAliases.Contains(tokens[index].Text))
                alias = tokens[index].Value;
            references.Add(new TableReference(name.Parts.Select(p => p.Value).ToList(), alias));
        }
        return references;
    }

    private static async Task<IEnumerable<CompletionItem>> QualifiedAsync(
        List<string> qualifier, SqlStatement statement, List<SqlToken> before, IReadOnlyList<SqlCatalogEntry> entries,
        ISqlCatalog catalog, DatabasePlatform platform, CancellationToken cancellationToken)
    {
        var references = TableReferences(statement);
        // A single part is matched first against aliases, then against the last part of a
        // referenced name, and is otherwise used as a table name itself.
        var name = qualifier.Count == 1
            ? references.FirstOrDefault(r => Same(r.Alias, qualifier[0]))?.Name
              ?? references.FirstOrDefault(r => Same(r.Name[^1], qualifier[0]))?.Name
              ?? qualifier
            : qualifier;
        var table = Find(entries, name, catalog.DefaultSchema);
        if (table != null && table.Kind is SqlEntryKind.Table or SqlEntryKind.View)
        {
            var items = new List<CompletionItem>();
            items.AddRange((await catalog.ColumnsAsync(table, cancellationToken))
                .Select(c => Column(c, table.Name, platform)));
            return items;
        }
        // A single part that isn't a known table is treated as a schema, and the objects in that
        // schema are listed.
        if (qualifier.Count == 1)
        {
            // Dropping the qualifier and the dot lets ContextOf judge the clause before them.
            // "EXEC dbo." leaves [EXEC], giving Procedures, so only procedures are listed.
            var procedure = ContextOf(before.Take(Math.Max(0, before.Count - 2)).ToList()) == Context.Procedures;
            var kinds = procedure ? new[] { SqlEntryKind.Procedure } : new[] { SqlEntryKind.Table, SqlEntryKind.View, SqlEntryKind.Function };
            return entries.Where(e => kinds.Contains(e.Kind) && Same(e.Schema, qualifier[0]))
                .Select(e => new CompletionItem(e.Name, KindOf(e.Kind))
                    { InsertText = Quote(e.Name, platform), Detail = e.Detail });
        }
        // A multi-part qualifier that names no table or view offers nothing.
        return [];
    }

    /// <summary>
    /// Matches only tables and views, by last name part and ignoring case. With two or more parts
    /// the second-to-last must equal the schema, and earlier parts are ignored.
    /// </summary>
    private static SqlCatalogEntry? Find(IReadOnlyList<SqlCatalogEntry> entries, List<string> name, string? defaultSchema)
    {
        var objects = entries.Where(e => e.Kind is SqlEntryKind.Table or SqlEntryKind.View
            && Same(e.Name, name[^1])).ToList();
        if (name.Count > 1)
            return objects.FirstOrDefault(e => Same(e.Schema, name[^2]));
        // An unqualified name prefers an entry without a schema or in the default schema, else the
        // first match in any schema.
        return objects.FirstOrDefault(e => e.Schema == null || Same(e.Schema, defaultSchema))
            ?? objects.FirstOrDefault();
    }

    private static IEnumerable<CompletionItem> Objects(IReadOnlyList<SqlCatalogEntry> entries, ISqlCatalog? catalog,
        DatabasePlatform platform, params SqlEntryKind[] kinds) => entries
        .Where(e => kinds.Contains(e.Kind))
        .Select(e =>
        {
            // Entries without a schema or in the default schema are shown and inserted bare. Other
            // entries show "schema.name" and insert each part quoted on its own.
            var qualified = e.Schema == null || Same(e.Schema, catalog?.DefaultSchema);
            return new CompletionItem(qualified ? e.Name : e.Schema + "." + e.Name, KindOf(e.Kind))
            {
                InsertText = qualified ? Quote(e.Name, platform) : Quote(e.Schema!, platform) + "." + Quote(e.Name, platform),
                Detail = e.Detail,
            };
        });

    /// <summary>
    /// Schemas are offered as Module items so the user can type "schema." and continue.
    /// </summary>
    private static IEnumerable<CompletionItem> Schemas(IReadOnlyList<SqlCatalogEntry> entries, DatabasePlatform platform) => entries
        .Where(e => e.Kind == SqlEntryKind.Schema)
        .Select(e => new CompletionItem(e.Name, CompletionItemKind.Module)
            { InsertText = Quote(e.Name, platform), Detail = "schema" });

    /// <summary>
    /// The detail reads like "column of Orders (int)" when the catalog gives a column detail of
    /// "int", and just "column of Orders" without one.
    /// </summary>
    private static CompletionItem Column(SqlCatalogColumn column, string table, DatabasePlatform platform) => new(column.Name, CompletionItemKind.Field)
    {
        InsertText = Quote(column.Name, platform),
        Detail = "column of " + table + (column.Detail == null ? "" : " (" + column.Detail + ")"),
    };

    /// <summary>
    /// Duplicates are removed ignoring case; the first occurrence keeps its place.
    /// </summary>
    private static IEnumerable<CompletionItem> Keywords(IEnumerable<string> keywords) => keywords
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Select(k => new CompletionItem(k, CompletionItemKind.Keyword));

    /// <summary>
    /// Maps catalog kinds to editor item kinds; schemas and any other kind fall back to Module.
    /// </summary>
    private static CompletionItemKind KindOf(SqlEntryKind kind) => kind switch
    {
        SqlEntryKind.Table => CompletionItemKind.Class,
        SqlEntryKind.View => CompletionItemKind.Interface,
        SqlEntryKind.Procedure => CompletionItemKind.Method,
        SqlEntryKind.Function => CompletionItemKind.Function,
        _ => CompletionItemKind.Module,
    };

    /// <summary>
    /// A null on either side never matches, so two null schemas are not equal here; callers test
    /// for a null schema separately.
    /// </summary>
    private static bool Same(string? a, string? b) => a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool IsWordPart(char c) => char.IsLetterOrDigit(c) || c is '_' or '$' or '@' or '#';

    /// <summary>
    /// A name stays bare only when it is a plain identifier that is not in Reserved and not a
    /// SQLite keyword on SQLite. It must also be all lower-case on PostgreSQL and all upper-case on
    /// Oracle, matching how those fold unquoted names. On PostgreSQL "OrderId" becomes
    /// "\"OrderId\"". Other platforms use double quotes with embedded quotes doubled.
    /// </summary>
    internal static string Quote(string name, DatabasePlatform platform) => PlainName().IsMatch(name) && !Reserved.Contains(name)
        && (platform != DatabasePlatform.Sqlite || !SqliteDriver.Keywords.Contains(name))
        && (platform != DatabasePlatform.PostgreSql || name == name.ToLowerInvariant())
        && (platform != DatabasePlatform.Oracle || name == name.ToUpperInvariant())
        ? name
        : platform switch
        {
            DatabasePlatform.SqlServer => SqlServerSchemaCompare.Quote(name),
            DatabasePlatform.MySql or DatabasePlatform.MariaDb => MySqlSchemaCompare.Quote(name),
            _ => "\"" + name.Replace("\"", "\"\"") + "\"",
        };

    /// <summary>
    /// ASCII letter or underscore first, then letters, digits or underscores; "my-table" or "1abc"
    /// gets quoted.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex PlainName();

    /// <summary>
    /// Words quoted on every platform, whatever the platform's own keyword list says.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "ORDER", "GROUP", "BY", "TABLE", "USER", "KEY", "INDEX", "VIEW",
        "CHECK", "DEFAULT", "COLUMN", "PRIMARY", "FOREIGN", "REFERENCES", "JOIN", "ON", "AND", "OR",
        "NOT", "NULL", "IN", "AS", "IS", "LIKE", "LIMIT", "OFFSET", "UNION", "CASE", "WHEN", "THEN",
        "ELSE", "END", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "GRANT", "TO", "FOR",
        "WITH", "ALL", "ANY", "DESC", "ASC", "DISTINCT", "HAVING", "INTO", "VALUES", "SET", "BETWEEN",
    };
}
