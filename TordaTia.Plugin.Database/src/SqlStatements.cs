/*
 * Classifies one statement by its opening tokens and, for a CREATE, pulls out the object kind, the
 * created name and, for indexes and triggers, the table. Read is the entry point: it sends
 * anything not starting with CREATE to the allowed or not-allowed verdict, then uses KindAt to
 * walk past OR REPLACE, modifier words and MySQL-style ALGORITHM, DEFINER and SQL SECURITY clauses
 * to the kind word. After that, ReadName consumes a dot-joined name and moves the caller's index
 * past it. IsRoutine reuses KindAt to spot bodies that hold their own statements.
 */
namespace TordaTia.Plugin.Database;

/// <summary>
/// Reads the header of a statement: whether it creates something, what and where.
/// </summary>
internal static class SqlStatements
{
    /// <summary>
    /// Words that may stand between <c>CREATE</c> and the kind of object.
    /// </summary>
    private static readonly HashSet<string> Modifiers = new(StringComparer.OrdinalIgnoreCase)
    {
        "UNIQUE", "CLUSTERED", "NONCLUSTERED", "MATERIALIZED", "TEMPORARY", "TEMP", "GLOBAL", "LOCAL", "UNLOGGED",
        "RECURSIVE", "EDITIONABLE", "NONEDITIONABLE", "FORCE", "NOFORCE", "AGGREGATE", "COLUMNSTORE", "FULLTEXT", "SPATIAL"
    };

    /// <summary>
    /// First words of statements that are permitted although they create nothing.
    /// </summary>
    private static readonly HashSet<string> AllowedStarts = new(StringComparer.OrdinalIgnoreCase)
    {
        "ALTER", "GRANT", "REVOKE", "DENY", "COMMENT", "EXEC", "EXECUTE"
    };

    /// <summary>
    /// Whether the statement creates a procedure, function, trigger, package or type body.
    /// </summary>
    public static bool IsRoutine(IReadOnlyList<SqlToken> tokens)
    {
        if (KindAt(tokens, out _) is SqlObjectKind.Procedure or SqlObjectKind.Function or SqlObjectKind.Trigger or SqlObjectKind.Package)
            return true;

        // A TYPE counts only when BODY follows it directly, as in CREATE TYPE BODY t; a plain
        // CREATE TYPE t does not count.
        return KindAt(tokens, out var index) == SqlObjectKind.Type && index + 1 < tokens.Count && tokens[index + 1].Is("BODY");
    }

    public static SqlHeader Read(SqlStatement statement)
    {
        var tokens = statement.Tokens;

        // For example, GRANT SELECT ON t TO u gives Allowed, while INSERT, DELETE or BEGIN gives
        // NotAllowed because they are not in AllowedStarts.
        if (!tokens[0].Is("CREATE"))
            return new SqlHeader(AllowedStarts.Contains(tokens[0].Text) ? SqlStatementKind.Allowed : SqlStatementKind.NotAllowed);

        // A CREATE whose kind word is not mapped, such as CREATE LOGIN or CREATE EVENT, is still
        // Allowed, just with no kind or name.
        if (KindAt(tokens, out var kindIndex) is not { } kind)
            return new SqlHeader(SqlStatementKind.Allowed);

        var index = kindIndex + 1;

        if (kind is SqlObjectKind.Package or SqlObjectKind.Type && index < tokens.Count && tokens[index].Is("BODY"))
            index++;

        // IF NOT EXISTS is skipped only when all three words are present, so the name after it is
        // read rather than IF.
        if (index + 2 < tokens.Count && tokens[index].Is("IF") && tokens[index + 1].Is("NOT") && tokens[index + 2].Is("EXISTS"))
            index += 3;

        // In CREATE SCHEMA AUTHORIZATION owner, the owner is taken as the name.
        if (kind == SqlObjectKind.Schema && index < tokens.Count && tokens[index].Is("AUTHORIZATION"))
            index++;

        var name = ReadName(tokens, ref index);
        if (name is null)
            return new SqlHeader(SqlStatementKind.Create, kind);

        SqlName? table = null;
        // The table is the first name after an ON that follows the object's name, so CREATE INDEX
        // ix ON dbo.t (c) gives table dbo.t. The loop stops one token short so an ON always has a
        // token after it.
        if (kind is SqlObjectKind.Index or SqlObjectKind.Trigger)
        {
            for (var i = index; i < tokens.Count - 1; i++)
            {
                if (tokens[i].Is("ON"))
                {
                    var tableIndex = i + 1;
                    table = ReadName(tokens, ref tableIndex);
                    break;
                }
            }
        }

        return new SqlHeader(SqlStatementKind.Create, kind, name, table);
    }

    /// <summary>
    /// The kind a <c>CREATE</c> statement makes, with the index of the word naming it.
    /// </summary>
    private static SqlObjectKind? KindAt(IReadOnlyList<SqlToken> tokens, out int index)
    {
        index = 0;
        // Returning null leaves index at 0. Callers that also test the kind never use it then.
        if (tokens.Count < 2 || !tokens[0].Is("CREATE"))
            return null;

        var i = 1;
        if (i + 1 < tokens.Count && tokens[i].Is("OR") && (tokens[i + 1].Is("REPLACE") || tokens[i + 1].Is("ALTER")))
            i += 2;

        while (i < tokens.Count)
        {
            var token = tokens[i];
            // The Word check keeps a quoted name spelled like a modifier from being skipped.
            if (Modifiers.Contains(token.Text) && token.Kind == SqlTokenKind.Word)
            {
                i++;
            }
            else if (token.Is("ALGORITHM") || token.Is("DEFINER"))
            {
                // This skips the keyword and the token after it, such as =. The value is then
                // skipped up to the next kind word or clause. In CREATE ALGORITHM = MERGE DEFINER
                // = x SQL SECURITY INVOKER VIEW v, the scan reaches VIEW at the last step.
                i += 2;
                while (i < tokens.Count && !IsKindWord(tokens[i]) && !tokens[i].Is("SQL") && !tokens[i].Is("ALGORITHM") && !tokens[i].Is("DEFINER"))
                    i++;
            }
            else if (token.Is("SQL") && i + 2 < tokens.Count && tokens[i + 1].Is("SECURITY"))
            {
                // SQL SECURITY and its following mode word are skipped as one unit.
                i += 3;
            }
            else
            {
                break;
            }
        }

        if (i >= tokens.Count)
            return null;

        index = i;
        return tokens[i].Text.ToUpperInvariant() switch
        {
            "SCHEMA" => SqlObjectKind.Schema,
            "TABLE" => SqlObjectKind.Table,
            "VIEW" => SqlObjectKind.View,
            "INDEX" => SqlObjectKind.Index,
            "SEQUENCE" => SqlObjectKind.Sequence,
            "PROC" or "PROCEDURE" => SqlObjectKind.Procedure,
            "FUNCTION" => SqlObjectKind.Function,
            "TRIGGER" => SqlObjectKind.Trigger,
            "DOMAIN" or "TYPE" => SqlObjectKind.Type,
            "SYNONYM" => SqlObjectKind.Synonym,
            "PACKAGE" => SqlObjectKind.Package,
            _ => null
        };
    }

    /// <summary>
    /// EVENT stops the DEFINER skip even though KindAt maps it to no kind.
    /// </summary>
    private static bool IsKindWord(SqlToken token)
        => token.Kind == SqlTokenKind.Word
           && token.Text.ToUpperInvariant() is "TABLE" or "INDEX" or "EVENT" or "VIEW" or "SEQUENCE" or "FUNCTION" or "PROCEDURE" or "TRIGGER";

    /// <summary>
    /// Reads a dot-joined name starting at <paramref name="index"/> and moves past it.
    /// </summary>
    public static SqlName? ReadName(IReadOnlyList<SqlToken> tokens, ref int index)
    {
        if (index >= tokens.Count || !tokens[index].IsName)
            return null;

        var parts = new List<SqlToken> { tokens[index++] };
        // A dot is consumed only when a name follows it, so with a.b. the index is left on the
        // trailing dot and the parts are a and b.
        while (index + 1 < tokens.Count && tokens[index].IsSymbol(".") && tokens[index + 1].IsName)
        {
            parts.Add(tokens[index + 1]);
            index += 2;
        }

        return new SqlName(parts);
    }
}
