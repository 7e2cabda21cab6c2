// Stands in for SqlParserCS's Parser and ParserException (namespace SqlParser). It reads CREATE TABLE, CREATE VIEW
// and CREATE INDEX into the syntax tree, with what a view's query reads. SELECT (WITH, VALUES, TABLE), INSERT,
// REPLACE, UPDATE and DELETE are checked and give no statement: their clause words, parentheses and commas, and in
// each clause operands alternating with operators (inside a function's parentheses only the parentheses and a
// subquery are checked). A statement starting with a word that starts no statement is an error; every other
// statement (GRANT, SET, DROP …) is passed over without an error and gives no statement.
using SqlParser.Ast;
using SqlParser.Dialects;

namespace SqlParser;

/// <summary>A statement the parser can't read. The message ends with where: ", Line: n, Column: m".</summary>
public sealed class ParserException(string message, long line, long column)
    : Exception($"{message}, Line: {line}, Column: {column}")
{
    public long Line { get; } = line;

    public long Column { get; } = column;
}

public sealed class Parser
{
    /// <summary>Words that start a column's option, ending its type or the option before.</summary>
    private static readonly HashSet<string> OptionStarts = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOT", "NULL", "DEFAULT", "PRIMARY", "UNIQUE", "REFERENCES", "CHECK", "CONSTRAINT", "COLLATE", "GENERATED",
        "AUTO_INCREMENT", "AUTOINCREMENT", "IDENTITY", "COMMENT", "ON", "AS", "ROWGUIDCOL", "SPARSE", "FILESTREAM",
        "MASKED", "ENCRYPTED", "STORAGE", "COMPRESSION", "VISIBLE", "INVISIBLE", "SRID", "CHARACTER", "CHARSET",
    };

    /// <summary>Words that end a clause of a SELECT.</summary>
    private static readonly HashSet<string> ClauseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "FROM", "WHERE", "GROUP", "HAVING", "ORDER", "LIMIT", "OFFSET", "FETCH", "UNION", "EXCEPT", "INTERSECT",
        "MINUS", "WINDOW", "FOR", "QUALIFY", "INTO", "OPTION",
    };

    /// <summary>Words that can't be a table's alias.</summary>
    private static readonly HashSet<string> NotAliases = new(ClauseWords, StringComparer.OrdinalIgnoreCase)
    {
        "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "NATURAL", "OUTER", "ON", "USING", "APPLY", "LATERAL",
        "WITH", "STRAIGHT_JOIN", "TABLESAMPLE", "PIVOT", "UNPIVOT",
    };

    /// <summary>In a checked statement, more words that end an expression or can't be an alias.</summary>
    private static readonly HashSet<string> ClauseEnds = new(StringComparer.OrdinalIgnoreCase)
    {
        "SET", "RETURNING", "WHEN", "THEN", "ELSE", "END",
    };

    /// <summary>Words that end an expression once it has an operand: ORDER BY's, OFFSET's, MySQL's hints and locks.</summary>
    private static readonly HashSet<string> ItemEnds = new(StringComparer.OrdinalIgnoreCase)
    {
        "ASC", "DESC", "NULLS", "ROW", "ROWS", "LOCK", "USE", "FORCE", "IGNORE",
    };

    /// <summary>Words between two operands.</summary>
    private static readonly HashSet<string> Operators = new(StringComparer.OrdinalIgnoreCase)
    {
        "AND", "OR", "XOR", "LIKE", "ILIKE", "RLIKE", "REGEXP", "GLOB", "MATCH", "AGAINST", "SIMILAR", "TO", "ESCAPE",
        "IN", "BETWEEN", "DIV", "MOD", "COLLATE", "OVERLAPS",
    };

    /// <summary>Words a statement starts with, in the dialects the product knows.</summary>
    private static readonly HashSet<string> StatementStarts = new(StringComparer.OrdinalIgnoreCase)
    {
        "ABORT", "ALTER", "ANALYZE", "ANALYSE", "ATTACH", "AUDIT", "BACKUP", "BEGIN", "BINLOG", "BREAK", "BULK", "CACHE",
        "CALL", "CHANGE", "CHECK", "CHECKPOINT", "CHECKSUM", "CLOSE", "CLUSTER", "COMMENT", "COMMIT", "CONTINUE", "COPY",
        "CREATE", "DBCC", "DEALLOCATE", "DECLARE", "DELETE", "DENY", "DESC", "DESCRIBE", "DETACH", "DISABLE", "DISCARD",
        "DO", "DROP", "ELSE", "ENABLE", "END", "EXEC", "EXECUTE", "EXPLAIN", "FETCH", "FLASHBACK", "FLUSH", "GET", "GOTO",
        "GRANT", "HANDLER", "HELP", "IF", "IMPORT", "INSERT", "INSTALL", "KILL", "LISTEN", "LOAD", "LOCK", "MERGE",
        "MOVE", "NOAUDIT", "NOTIFY", "OPEN", "OPTIMIZE", "PRAGMA", "PREPARE", "PRINT", "PURGE", "RAISERROR", "REASSIGN",
        "REFRESH", "REINDEX", "RELEASE", "RENAME", "REPAIR", "REPLACE", "RESET", "RESIGNAL", "RESTORE", "RETURN",
        "REVERT", "REVOKE", "ROLLBACK", "SAVE", "SAVEPOINT", "SECURITY", "SELECT", "SET", "SHOW", "SHUTDOWN", "SIGNAL",
        "START", "STOP", "TABLE", "THROW", "TRUNCATE", "UNINSTALL", "UNLISTEN", "UNLOCK", "UPDATE", "USE", "VACUUM",
        "VALUES", "WAITFOR", "WHILE", "WITH", "XA",
    };

    /// <summary>Kinds of object whose CREATE this parser passes over.</summary>
    private static readonly HashSet<string> OtherObjects = new(StringComparer.OrdinalIgnoreCase)
    {
        "FUNCTION", "PROCEDURE", "PROC", "TRIGGER", "SEQUENCE", "SCHEMA", "TYPE", "DOMAIN", "EXTENSION", "ROLE", "USER",
        "DATABASE", "PACKAGE", "SYNONYM", "EVENT", "LOGIN", "RULE", "POLICY", "AGGREGATE", "OPERATOR", "SERVER",
        "PUBLICATION", "SUBSCRIPTION", "TABLESPACE", "COLLATION", "CAST", "CONVERSION", "LANGUAGE", "STATISTICS",
        "ASSEMBLY", "CERTIFICATE", "DEFAULT", "FULLTEXT", "XML", "PARTITION",
    };

    private List<Token> _tokens = [];
    private int _at;
    private string _sql = "";
    private Dialect _dialect = new GenericDialect();
    // Set while a SELECT, INSERT, UPDATE or DELETE is checked; a view's query is read as before.
    private bool _strict;

    /// <summary>The statements the text holds that this parser reads: CREATE TABLE, VIEW and INDEX.</summary>
    public List<Statement> ParseSql(ReadOnlySpan<char> sql, Dialect dialect)
    {
        _sql = sql.ToString();
        _dialect = dialect;
        _tokens = Tokenizer.Tokenize(_sql, dialect);
        _at = 0;
        var statements = new List<Statement>();
        while (Peek.Kind != TokenKind.End)
        {
            if (Peek.IsSymbol(";")) { _at++; continue; }
            if (ParseStatement() is { } statement) statements.Add(statement);
            // Whatever is left of the statement, up to its semicolon, is passed over.
            SkipStatement();
        }
        return statements;
    }

    private Token Peek => _tokens[Math.Min(_at, _tokens.Count - 1)];

    private Token PeekAt(int ahead) => _tokens[Math.Min(_at + ahead, _tokens.Count - 1)];

    private Token Next() => _tokens[Math.Min(_at++, _tokens.Count - 1)];

    private ParserException Expected(string what) =>
        new($"Expected {what}, found: {Peek}", Peek.Line, Peek.Column);

    private static ParserException Unexpected(Token token) =>
        new($"Expected a clause or the end of the statement, found: {token}", token.Line, token.Column);

    private static bool IsChange(Token token) => token.Is("INSERT") || token.Is("REPLACE") || token.Is("UPDATE") || token.Is("DELETE");

    /// <summary>Whether the word ends an expression that has an operand, so it can't be an alias.</summary>
    private bool Ends(Token token) => token.Kind == TokenKind.Word && (NotAliases.Contains(token.Value)
        || _strict && (ClauseEnds.Contains(token.Value) || ItemEnds.Contains(token.Value) || _dialect is MsSqlDialect && StatementStarts.Contains(token.Value)));

    private bool Accept(string word)
    {
        if (!Peek.Is(word)) return false;
        _at++;
        return true;
    }

    private bool AcceptSymbol(string symbol)
    {
        if (!Peek.IsSymbol(symbol)) return false;
        _at++;
        return true;
    }

    private void Expect(string word)
    {
        if (!Accept(word)) throw Expected(word.ToUpperInvariant());
    }

    private void ExpectSymbol(string symbol)
    {
        if (!AcceptSymbol(symbol)) throw Expected(symbol);
    }

    private void SkipStatement()
    {
        int depth = 0;
        while (Peek.Kind != TokenKind.End && !(depth == 0 && Peek.IsSymbol(";")))
        {
            if (Peek.IsSymbol("(")) depth++;
            else if (Peek.IsSymbol(")")) depth--;
            _at++;
        }
    }

    private string Text(int from, int to) => from >= to ? "" : _sql[_tokens[from].Offset.._tokens[to - 1].End];

    private Statement? ParseStatement()
    {
        // A SQL Server batch may start with a procedure's name alone.
        if (Peek.Kind == TokenKind.Word && !StatementStarts.Contains(Peek.Value) && !(_at == 0 && _dialect is MsSqlDialect))
            throw Expected("a SQL statement");
        if (Peek.IsSymbol("(") || Peek.Is("SELECT") || Peek.Is("WITH") || Peek.Is("VALUES") || Peek.Is("TABLE") || IsChange(Peek))
        {
            _strict = true;
            try { ParseQuery(); }
            finally { _strict = false; }
            // A SQL Server batch runs on to its next statement without a semicolon.
            if (Peek.Kind != TokenKind.End && !Peek.IsSymbol(";") && !(_dialect is MsSqlDialect && Peek.Kind == TokenKind.Word && StatementStarts.Contains(Peek.Value)))
                throw Unexpected(Peek);
            return null;
        }
        if (!Accept("CREATE")) return null;
        // The words before the object's kind: OR REPLACE, TEMPORARY, UNIQUE, CLUSTERED, ALGORITHM = …, DEFINER = ….
        bool orReplace = false, materialized = false, unique = false;
        while (Peek.Kind != TokenKind.End && !Peek.IsSymbol(";") && !Peek.IsSymbol("("))
        {
            Token word = Peek;
            if (word.Is("TABLE")) { _at++; return ParseCreateTable(); }
            if (word.Is("VIEW")) { _at++; return ParseCreateView(orReplace, materialized); }
            if (word.Is("INDEX")) { _at++; return ParseCreateIndex(unique); }
            if (word.Kind == TokenKind.Word && OtherObjects.Contains(word.Value)) return null;
            if (word.Is("REPLACE")) orReplace = true;
            else if (word.Is("MATERIALIZED")) materialized = true;
            else if (word.Is("UNIQUE")) unique = true;
            _at++;
        }
        return null;
    }

    private Statement? ParseCreateTable()
    {
        bool ifNotExists = AcceptIfNotExists();
        ObjectName name = ParseObjectName();
        // CREATE TABLE … AS SELECT, … LIKE name, … OF type and … PARTITION OF say nothing of their columns here,
        // so they give no statement rather than a table without columns.
        if (Peek.Is("AS") || Peek.Is("LIKE") || Peek.Is("OF") || Peek.Is("PARTITION"))
            return null;
        ExpectSymbol("(");
        var columns = new List<ColumnDef>();
        var constraints = new List<TableConstraint>();
        do
        {
            if (Peek.IsSymbol(")")) throw Expected("column name or constraint definition");
            if (ParseTableConstraint() is { } constraint) constraints.Add(constraint);
            else columns.Add(ParseColumn());
        }
        while (AcceptSymbol(","));
        ExpectSymbol(")");
        return new Statement.CreateTable(new Ast.CreateTable(name, columns, constraints, ifNotExists));
    }

    private bool AcceptIfNotExists()
    {
        if (!Peek.Is("IF")) return false;
        _at++;
        Expect("NOT");
        Expect("EXISTS");
        return true;
    }

    private TableConstraint? ParseTableConstraint()
    {
        int start = _at;
        Ident? name = null;
        if (Accept("CONSTRAINT"))
        {
            // SQLite lets CONSTRAINT stand without a name before the constraint itself.
            if (!IsConstraintStart(Peek)) name = ParseIdent();
        }
        else if (!IsConstraintStart(Peek) || PeekAt(1).IsSymbol(",") || PeekAt(1).IsSymbol(")"))
        {
            return null;
        }
        // A column named like a keyword (key, index, check …) is followed by its type, not a parenthesis or a name.
        if (name is null && Peek.Kind == TokenKind.Word && (Peek.Is("KEY") || Peek.Is("INDEX")) && PeekAt(1).Kind == TokenKind.Word
            && !PeekAt(2).IsSymbol("(") && !PeekAt(1).Is("USING"))
        {
            return null;
        }

        if (Accept("PRIMARY"))
        {
            Expect("KEY");
            SkipWords("CLUSTERED", "NONCLUSTERED");
            var columns = ParseColumnList();
            SkipElement();
            return new TableConstraint.Unique(name, columns, true);
        }
        if (Accept("UNIQUE"))
        {
            if (!Accept("KEY")) Accept("INDEX");
            SkipWords("CLUSTERED", "NONCLUSTERED");
            if (name is null && Peek.IsName && !Peek.IsSymbol("(")) name = ParseIdent();
            var columns = ParseColumnList();
            SkipElement();
            return new TableConstraint.Unique(name, columns, false);
        }
        if (Accept("FOREIGN"))
        {
            Expect("KEY");
            if (Peek.IsName) name ??= ParseIdent();
            var columns = ParseColumnList();
            Expect("REFERENCES");
            ObjectName table = ParseObjectName();
            List<Ident>? referred = Peek.IsSymbol("(") ? ParseColumnList() : null;
            SkipElement();
            return new TableConstraint.ForeignKey(name, columns, table, referred);
        }
        if (Accept("CHECK"))
        {
            Expression expression = ParseParenthesized();
            SkipElement();
            return new TableConstraint.Check(name, expression);
        }
        // KEY, INDEX, FULLTEXT, SPATIAL, EXCLUDE, PERIOD …: kept as written.
        SkipElement();
        return new TableConstraint.Other(name, Text(start, _at));
    }

    private static bool IsConstraintStart(Token token) =>
        token.Kind == TokenKind.Word && (token.Is("PRIMARY") || token.Is("UNIQUE") || token.Is("FOREIGN") || token.Is("CHECK")
            || token.Is("KEY") || token.Is("INDEX") || token.Is("FULLTEXT") || token.Is("SPATIAL") || token.Is("EXCLUDE") || token.Is("PERIOD"));

    private ColumnDef ParseColumn()
    {
        Ident name = ParseIdent();
        int start = _at;
        int depth = 0;
        // The type runs up to the first option, or the element's end.
        while (Peek.Kind != TokenKind.End && !(depth == 0 && (Peek.IsSymbol(",") || Peek.IsSymbol(")") || Peek.Kind == TokenKind.Word && OptionStarts.Contains(Peek.Value))))
        {
            if (Peek.IsSymbol("(")) depth++;
            else if (Peek.IsSymbol(")")) depth--;
            else if (Peek.IsSymbol(";")) break;
            _at++;
        }
        if (depth != 0 || Peek.Kind == TokenKind.End) throw Expected(")");
        // CHARACTER SET and CHARSET belong to a MySQL type.
        var type = new DataType(Text(start, _at));
        var options = new List<ColumnOptionDef>();
        while (!Peek.IsSymbol(",") && !Peek.IsSymbol(")"))
        {
            if (Peek.Kind == TokenKind.End || Peek.IsSymbol(";")) throw Expected(")");
            Ident? constraint = null;
            if (Accept("CONSTRAINT")) constraint = ParseIdent();
            options.Add(new ColumnOptionDef(constraint, ParseColumnOption()));
        }
        return new ColumnDef(name, type, options.Count == 0 ? null : options);
    }

    private ColumnOption ParseColumnOption()
    {
        int start = _at;
        if (Accept("NOT"))
        {
            Expect("NULL");
            SkipConflictClause();
            return new ColumnOption.NotNull();
        }
        if (Accept("NULL")) return new ColumnOption.Null();
        if (Accept("DEFAULT"))
        {
            int from = _at;
            var subqueries = new List<Query>();
            // The default's first token is always its own, so DEFAULT NULL keeps its NULL.
            SkipExpressionToken(subqueries);
            while (!Peek.IsSymbol(",") && !Peek.IsSymbol(")") && Peek.Kind != TokenKind.End && !Peek.IsSymbol(";")
                   && !(Peek.Kind == TokenKind.Word && OptionStarts.Contains(Peek.Value)))
            {
                SkipExpressionToken(subqueries);
            }
            return new ColumnOption.Default(Single(from, _at, subqueries));
        }
        if (Accept("PRIMARY"))
        {
            Expect("KEY");
            SkipWords("ASC", "DESC", "CLUSTERED", "NONCLUSTERED");
            SkipConflictClause();
            Accept("AUTOINCREMENT");
            return new ColumnOption.Unique(true);
        }
        if (Accept("UNIQUE"))
        {
            Accept("KEY");
            SkipWords("CLUSTERED", "NONCLUSTERED");
            SkipConflictClause();
            return new ColumnOption.Unique(false);
        }
        if (Accept("REFERENCES"))
        {
            ObjectName table = ParseObjectName();
            List<Ident>? referred = Peek.IsSymbol("(") ? ParseColumnList() : null;
            // ON DELETE / ON UPDATE actions, MATCH and DEFERRABLE clauses.
            while (Peek.Is("ON") && (PeekAt(1).Is("DELETE") || PeekAt(1).Is("UPDATE")) || Peek.Is("MATCH") || Peek.Is("DEFERRABLE")
                   || Peek.Is("NOT") && PeekAt(1).Is("DEFERRABLE") || Peek.Is("INITIALLY"))
            {
                if (Accept("ON"))
                {
                    _at++;
                    if (Accept("SET")) _at++;
                    else if (!Accept("CASCADE") && !Accept("RESTRICT")) { Expect("NO"); Expect("ACTION"); }
                }
                else
                {
                    _at++;
                    if (Peek.Kind == TokenKind.Word && !OptionStarts.Contains(Peek.Value)) _at++;
                }
            }
            return new ColumnOption.ForeignKey(table, referred);
        }
        if (Accept("CHECK")) return new ColumnOption.Check(ParseParenthesized());
        // COLLATE x, GENERATED …, AS (…), AUTO_INCREMENT, IDENTITY(1,1), COMMENT '…', ON UPDATE …: as written.
        _at++;
        while (!Peek.IsSymbol(",") && !Peek.IsSymbol(")") && Peek.Kind != TokenKind.End && !Peek.IsSymbol(";")
               && !(Peek.Kind == TokenKind.Word && OptionStarts.Contains(Peek.Value) && !Peek.Is("AS") && !Peek.Is("IDENTITY") && !Peek.Is("NULL")))
        {
            SkipExpressionToken([]);
        }
        return new ColumnOption.DialectSpecific(Text(start, _at));
    }

    /// <summary>SQLite's ON CONFLICT clause after NOT NULL, PRIMARY KEY and UNIQUE.</summary>
    private void SkipConflictClause()
    {
        if (Peek.Is("ON") && PeekAt(1).Is("CONFLICT")) _at += 3;
    }

    private void SkipWords(params string[] words)
    {
        while (words.Any(Peek.Is)) _at++;
    }

    /// <summary>Passes over the rest of a table element, up to its comma or the list's end.</summary>
    private void SkipElement()
    {
        while (!Peek.IsSymbol(",") && !Peek.IsSymbol(")"))
        {
            if (Peek.Kind == TokenKind.End || Peek.IsSymbol(";")) throw Expected(")");
            SkipExpressionToken([]);
        }
    }

    private Expression ParseParenthesized()
    {
        if (!Peek.IsSymbol("(")) throw Expected("(");
        int from = _at;
        var subqueries = new List<Query>();
        SkipExpressionToken(subqueries);
        return new Expression.Raw(Text(from, _at), subqueries);
    }

    /// <summary>One token of an expression, or a whole parenthesized group; a subquery in it is read.</summary>
    private void SkipExpressionToken(List<Query> subqueries)
    {
        if (Peek.Kind == TokenKind.End) throw Expected("an expression");
        if (!Peek.IsSymbol("("))
        {
            _at++;
            return;
        }
        _at++;
        if (Peek.Is("SELECT") || Peek.Is("WITH"))
        {
            subqueries.Add(ParseQuery());
        }
        else
        {
            while (!Peek.IsSymbol(")"))
            {
                if (Peek.Kind == TokenKind.End || Peek.IsSymbol(";")) throw Expected(")");
                // In a checked statement a comma has something on each side.
                if (_strict && Peek.IsSymbol(",") && _tokens[_at - 1].IsSymbol("(")) throw Expected("an expression");
                SkipExpressionToken(subqueries);
                if (_strict && _tokens[_at - 1].IsSymbol(",") && (Peek.IsSymbol(")") || Peek.IsSymbol(","))) throw Expected("an expression");
            }
        }
        ExpectSymbol(")");
    }

    /// <summary>The tokens from..to as one expression: a name, a dotted name, or any other expression as written.</summary>
    private Expression Single(int from, int to, List<Query> subqueries)
    {
        if (to - from == 1 && _tokens[from].IsName) return new Expression.Identifier(Ident(_tokens[from]));
        bool dotted = (to - from) % 2 == 1 && to - from > 1;
        for (int i = from; dotted && i < to; i++)
            dotted = (i - from) % 2 == 0 ? _tokens[i].IsName : _tokens[i].IsSymbol(".");
        if (dotted)
            return new Expression.CompoundIdentifier([.. Enumerable.Range(0, (to - from + 1) / 2).Select(k => Ident(_tokens[from + 2 * k]))]);
        return new Expression.Raw(Text(from, to), subqueries);
    }

    private static Ident Ident(Token token) => new(token.Value, token.Kind == TokenKind.QuotedName ? token.Text[0] : null);

    private Ident ParseIdent()
    {
        if (!Peek.IsName) throw Expected("identifier");
        return Ident(Next());
    }

    private ObjectName ParseObjectName()
    {
        var parts = new List<Ident> { ParseIdent() };
        while (Peek.IsSymbol(".") && PeekAt(1).IsName)
        {
            _at++;
            parts.Add(ParseIdent());
        }
        return new ObjectName(parts);
    }

    private List<Ident> ParseColumnList()
    {
        ExpectSymbol("(");
        var columns = new List<Ident>();
        do
        {
            columns.Add(ParseIdent());
            // A key's column may carry a length, an order or a collation: (name(10) DESC).
            while (!Peek.IsSymbol(",") && !Peek.IsSymbol(")"))
            {
                if (Peek.Kind == TokenKind.End || Peek.IsSymbol(";")) throw Expected(")");
                SkipExpressionToken([]);
            }
        }
        while (AcceptSymbol(","));
        ExpectSymbol(")");
        return columns;
    }

    private Statement ParseCreateView(bool orReplace, bool materialized)
    {
        AcceptIfNotExists();
        ObjectName name = ParseObjectName();
        List<Ident> columns = Peek.IsSymbol("(") ? ParseColumnList() : [];
        // WITH (options), WITH SCHEMABINDING, TO …: up to AS.
        while (!Peek.Is("AS"))
        {
            if (Peek.Kind == TokenKind.End || Peek.IsSymbol(";")) throw Expected("AS");
            SkipExpressionToken([]);
        }
        _at++;
        Query query = ParseQuery();
        return new Statement.CreateView(name, columns, query, orReplace, materialized);
    }

    private Statement ParseCreateIndex(bool unique)
    {
        Accept("CONCURRENTLY");
        bool ifNotExists = AcceptIfNotExists();
        Ident? name = Peek.Is("ON") ? null : ParseIdent();
        // A name given as schema.index keeps its last part.
        while (AcceptSymbol(".")) name = ParseIdent();
        Expect("ON");
        Accept("ONLY");
        ObjectName table = ParseObjectName();
        if (Accept("USING")) _at++;
        ExpectSymbol("(");
        var columns = new List<OrderByExpression>();
        do
        {
            int from = _at;
            var subqueries = new List<Query>();
            bool? asc = null;
            while (!Peek.IsSymbol(",") && !Peek.IsSymbol(")"))
            {
                if (Peek.Kind == TokenKind.End || Peek.IsSymbol(";")) throw Expected(")");
                if (Peek.Is("ASC") || Peek.Is("DESC") || Peek.Is("NULLS") || Peek.Is("COLLATE")) break;
                SkipExpressionToken(subqueries);
            }
            if (_at == from) throw Expected("an expression");
            Expression expression = Single(from, _at, subqueries);
            while (!Peek.IsSymbol(",") && !Peek.IsSymbol(")"))
            {
                if (Peek.Kind == TokenKind.End || Peek.IsSymbol(";")) throw Expected(")");
                if (Peek.Is("ASC")) asc = true;
                else if (Peek.Is("DESC")) asc = false;
                _at++;
            }
            columns.Add(new OrderByExpression(expression, asc));
        }
        while (AcceptSymbol(","));
        ExpectSymbol(")");
        return new Statement.CreateIndex(new Ast.CreateIndex(name, table, columns, unique, ifNotExists));
    }

    /// <summary>[WITH …] a SELECT, VALUES or parenthesized query, combined by UNION, EXCEPT and INTERSECT.</summary>
    private Query ParseQuery()
    {
        With? with = null;
        if (Accept("WITH"))
        {
            bool recursive = Accept("RECURSIVE");
            var ctes = new List<CommonTableExpression>();
            do
            {
                Ident name = ParseIdent();
                List<Ident> columns = Peek.IsSymbol("(") ? ParseColumnList() : [];
                Expect("AS");
                Accept("NOT");
                Accept("MATERIALIZED");
                ExpectSymbol("(");
                Query query = ParseQuery();
                ExpectSymbol(")");
                ctes.Add(new CommonTableExpression(new TableAlias(name, columns), query));
            }
            while (AcceptSymbol(","));
            with = new With(recursive, ctes);
        }
        if (_strict && IsChange(Peek))
        {
            ParseChange();
            return new Query(with, [], []);
        }
        var body = new List<SetExpression> { ParseSetTerm() };
        while (Peek.Is("UNION") || Peek.Is("EXCEPT") || Peek.Is("INTERSECT") || Peek.Is("MINUS"))
        {
            _at++;
            if (!Accept("ALL")) Accept("DISTINCT");
            body.Add(ParseSetTerm());
        }
        // ORDER BY, LIMIT, OFFSET, FETCH, FOR UPDATE …: read for any subquery they hold.
        var tail = new List<Expression>();
        if (_strict) CheckTail();
        while (!_strict && Peek.Kind == TokenKind.Word && ClauseWords.Contains(Peek.Value))
        {
            _at++;
            tail.Add(ParseRun());
        }
        return new Query(with, body, tail);
    }

    private SetExpression ParseSetTerm()
    {
        if (AcceptSymbol("("))
        {
            Query query = ParseQuery();
            ExpectSymbol(")");
            return new SetExpression.QueryExpression(query);
        }
        if (Accept("VALUES"))
        {
            var rows = new List<Expression>();
            do rows.Add(ParseParenthesized());
            while (AcceptSymbol(","));
            return new SetExpression.Values(rows);
        }
        if (Peek.Is("TABLE"))
        {
            _at++;
            return new SetExpression.Select([], [new TableWithJoins(new TableFactor.Table(ParseObjectName(), null, null), [])], []);
        }
        Expect("SELECT");
        if (_strict && Accept("DISTINCT") && Accept("ON")) ParseParenthesized();
        // SQL Server's TOP n [PERCENT] [WITH TIES].
        if (_strict && Peek.Is("TOP") && (PeekAt(1).Kind is TokenKind.Number or TokenKind.Parameter || PeekAt(1).IsSymbol("(")))
        {
            _at++;
            SkipExpressionToken([]);
            Accept("PERCENT");
            if (Peek.Is("WITH") && PeekAt(1).Is("TIES")) _at += 2;
        }
        var projection = new List<Expression>();
        do projection.Add(ParseRun(stopAtComma: true, alias: true));
        while (AcceptSymbol(","));
        if (_strict && Accept("INTO")) ParseRun(loose: true);
        var from = new List<TableWithJoins>();
        var clauses = new List<Expression>();
        if (Accept("FROM"))
        {
            do from.Add(ParseTableWithJoins());
            while (AcceptSymbol(","));
        }
        while (Peek.Is("WHERE") || Peek.Is("GROUP") || Peek.Is("HAVING") || Peek.Is("WINDOW") || Peek.Is("QUALIFY"))
        {
            Token clause = Next();
            if (_strict && clause.Is("GROUP")) Expect("BY");
            clauses.Add(ParseRun(loose: clause.Is("WINDOW")));
            if (_strict && Peek.Is("WITH") && PeekAt(1).Is("ROLLUP")) _at += 2;
        }
        return new SetExpression.Select(projection, from, clauses);
    }

    private TableWithJoins ParseTableWithJoins()
    {
        TableFactor relation = ParseTableFactor();
        var joins = new List<Join>();
        while (true)
        {
            int start = _at;
            bool apply = false;
            SkipWords("NATURAL");
            SkipWords("INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "SEMI", "ANTI");
            if (Accept("APPLY")) apply = true;
            else if (!Accept("JOIN") && !Accept("STRAIGHT_JOIN"))
            {
                _at = start;
                break;
            }
            TableFactor joined = ParseTableFactor();
            Expression? constraint = null;
            if (!apply && (Accept("ON") || Peek.Is("USING") && Next() is not null)) constraint = ParseRun(stopAtJoin: true);
            joins.Add(new Join(joined, constraint));
        }
        return new TableWithJoins(relation, joins);
    }

    private TableFactor ParseTableFactor()
    {
        Accept("LATERAL");
        if (AcceptSymbol("("))
        {
            TableFactor factor;
            if (Peek.Is("SELECT") || Peek.Is("WITH") || Peek.Is("VALUES"))
            {
                Query query = ParseQuery();
                ExpectSymbol(")");
                factor = new TableFactor.Derived(query, ParseAlias());
            }
            else
            {
                TableWithJoins nested = ParseTableWithJoins();
                ExpectSymbol(")");
                factor = new TableFactor.NestedJoin(nested, ParseAlias());
            }
            return factor;
        }
        ObjectName name = ParseObjectName();
        List<Expression>? args = null;
        if (AcceptSymbol("("))
        {
            args = [];
            if (!Peek.IsSymbol(")"))
            {
                do args.Add(ParseRun(stopAtComma: true, loose: true));
                while (AcceptSymbol(","));
            }
            ExpectSymbol(")");
        }
        TableAlias? alias = ParseAlias();
        // Table hints and samples: WITH (NOLOCK), TABLESAMPLE …, FOR SYSTEM_TIME ….
        if (Peek.Is("WITH") && PeekAt(1).IsSymbol("(")) { _at++; SkipExpressionToken([]); }
        // MySQL's index hints: USE / FORCE / IGNORE INDEX [FOR JOIN] (…).
        while (_strict && (Peek.Is("USE") || Peek.Is("FORCE") || Peek.Is("IGNORE")) && (PeekAt(1).Is("INDEX") || PeekAt(1).Is("KEY")))
        {
            _at += 2;
            if (Accept("FOR")) { _at++; Accept("BY"); }
            ParseParenthesized();
        }
        return new TableFactor.Table(name, alias, args);
    }

    private TableAlias? ParseAlias()
    {
        bool explicitAs = Accept("AS");
        if (!Peek.IsName || (!explicitAs && Ends(Peek)))
        {
            if (explicitAs) throw Expected("identifier");
            return null;
        }
        Token aliasToken = Peek;
        Ident name = ParseIdent();
        if (_strict && !explicitAs) CheckAfterAlias(aliasToken);
        List<Ident> columns = Peek.IsSymbol("(") ? ParseColumnList() : [];
        return new TableAlias(name, columns);
    }

    /// <summary>
    /// An expression running up to the next clause, the end of the query, or (when asked) a comma or a join. In a
    /// checked statement it is checked (with an alias when asked), unless loose: a clause kept as written.
    /// </summary>
    private Expression ParseRun(bool stopAtComma = false, bool stopAtJoin = false, bool alias = false, bool loose = false)
    {
        if (_strict && !loose) return CheckedRun(stopAtComma || stopAtJoin, alias);
        int from = _at;
        var subqueries = new List<Query>();
        while (Peek.Kind != TokenKind.End && !Peek.IsSymbol(";") && !Peek.IsSymbol(")")
               && !(stopAtComma && Peek.IsSymbol(","))
               && !(Peek.Kind == TokenKind.Word && ClauseWords.Contains(Peek.Value) && !(Peek.Is("FROM") && from == _at))
               && !(stopAtJoin && Peek.Kind == TokenKind.Word && NotAliases.Contains(Peek.Value) && !Peek.Is("ON") && !Peek.Is("USING") && !Peek.Is("WITH"))
               && !(stopAtJoin && Peek.IsSymbol(",")))
        {
            // FROM inside an expression (EXTRACT(x FROM y), SUBSTRING(a FROM b)) sits in parentheses.
            SkipExpressionToken(subqueries);
        }
        return Single(from, _at, subqueries);
    }

    /// <summary>A checked query's ORDER BY, LIMIT and OFFSET; FETCH, FOR, LOCK, INTO and OPTION as written.</summary>
    private void CheckTail()
    {
        while (true)
        {
            if (Accept("ORDER"))
            {
                Expect("BY");
                do
                {
                    ParseRun(stopAtComma: true);
                    SkipWords("ASC", "DESC");
                    if (Accept("NULLS")) SkipWords("FIRST", "LAST");
                }
                while (AcceptSymbol(","));
            }
            else if (Accept("LIMIT") || Accept("OFFSET"))
            {
                if (!Accept("ALL")) ParseRun();
                SkipWords("ROW", "ROWS");
            }
            else if (Accept("FETCH") || Accept("FOR") || Accept("LOCK") || Accept("INTO") || Accept("OPTION")) ParseRun(loose: true);
            else return;
        }
    }

    /// <summary>Checks INSERT / REPLACE, UPDATE or DELETE.</summary>
    private void ParseChange()
    {
        if (Accept("UPDATE") || Accept("DELETE"))
        {
            bool update = _tokens[_at - 1].Is("UPDATE");
            SkipWords("LOW_PRIORITY", "QUICK", "IGNORE", "ONLY");
            // SQLite's UPDATE OR REPLACE.
            if (Accept("OR")) Next();
            bool from = !update && Accept("FROM");
            if (!update && !from)
            {
                // MySQL's DELETE t1, t2 FROM …; SQL Server's FROM may be left out.
                if (_dialect is not MsSqlDialect && !PeekAt(1).Is("FROM") && !PeekAt(1).IsSymbol(",") && !PeekAt(1).IsSymbol("."))
                    throw Expected("FROM");
                do
                {
                    ParseObjectName();
                    if (AcceptSymbol(".")) ExpectSymbol("*");
                }
                while (AcceptSymbol(","));
                from = Accept("FROM");
            }
            if (update || from)
            {
                do ParseTableWithJoins();
                while (AcceptSymbol(","));
            }
            if (update)
            {
                Expect("SET");
                ParseRun();
                if (Accept("FROM"))
                {
                    do ParseTableWithJoins();
                    while (AcceptSymbol(","));
                }
            }
            else if (Accept("USING"))
            {
                do ParseTableWithJoins();
                while (AcceptSymbol(","));
            }
            if (Accept("WHERE")) ParseRun();
            CheckTail();
        }
        else
        {
            Next();
            SkipWords("LOW_PRIORITY", "DELAYED", "HIGH_PRIORITY", "IGNORE");
            // SQLite's INSERT OR REPLACE / IGNORE / ABORT ….
            if (Accept("OR")) Next();
            // MySQL and SQL Server may leave INTO out.
            if (!Accept("INTO") && _dialect is not (MySqlDialect or MsSqlDialect or GenericDialect)) throw Expected("INTO");
            ParseObjectName();
            if (Accept("AS")) ParseIdent();
            if (Peek.IsSymbol("(") && !PeekAt(1).Is("SELECT") && !PeekAt(1).Is("WITH") && !PeekAt(1).Is("VALUES")) ParseColumnList();
            if (Accept("DEFAULT")) Expect("VALUES");
            else if (Accept("SET")) ParseRun();
            else if (Accept("VALUE"))
            {
                do ParseParenthesized();
                while (AcceptSymbol(","));
            }
            else if (Peek.Is("SELECT") || Peek.Is("WITH") || Peek.Is("VALUES") || Peek.IsSymbol("(")) ParseQuery();
            else throw Expected("VALUES or SELECT");
            // ON CONFLICT … (PostgreSQL, SQLite), AS new and ON DUPLICATE KEY UPDATE … (MySQL): as written.
            if (Peek.Is("ON") || Peek.Is("AS"))
            {
                while (!Peek.Is("RETURNING") && Peek.Kind != TokenKind.End && !Peek.IsSymbol(";") && !Peek.IsSymbol(")"))
                    SkipExpressionToken([]);
            }
        }
        if (Accept("RETURNING")) ParseRun(alias: true);
    }

    /// <summary>
    /// In a checked statement, an expression (or a list of them) up to the clause's end: operands and operators
    /// alternate, a comma has an expression on each side, and (when asked) each expression may have an alias.
    /// </summary>
    private Expression CheckedRun(bool stopAtComma, bool alias)
    {
        int from = _at;
        var subqueries = new List<Query>();
        bool operand = false;
        while (Peek.Kind != TokenKind.End && !Peek.IsSymbol(";") && !Peek.IsSymbol(")"))
        {
            Token token = Peek;
            if (token.IsSymbol(","))
            {
                if (stopAtComma) break;
                if (!operand) throw Expected("an expression");
                _at++;
                operand = false;
            }
            else if (!operand)
            {
                // A clause word here ends the expression before it has begun; LEFT( and RIGHT( are functions.
                if (token.Kind == TokenKind.Word && (NotAliases.Contains(token.Value) || ClauseEnds.Contains(token.Value))
                    && !(PeekAt(1).IsSymbol("(") && !ClauseWords.Contains(token.Value)))
                {
                    break;
                }
                if (token.Is("CASE"))
                {
                    ParseCase();
                    operand = true;
                }
                else if (token.Is("INTERVAL") && (PeekAt(1).Kind is TokenKind.Number or TokenKind.String or TokenKind.Parameter || PeekAt(1).IsSymbol("(")))
                {
                    // INTERVAL '1' DAY, INTERVAL 2 HOUR_MINUTE, INTERVAL '1-2' YEAR TO MONTH.
                    _at++;
                    SkipExpressionToken(subqueries);
                    while (Peek.Kind == TokenKind.Word && Peek.Value.ToUpperInvariant().Split('_').All(u => Units.Contains(u.TrimEnd('S')))
                           || Peek.Is("TO") && PeekAt(1).Kind == TokenKind.Word && Units.Contains(PeekAt(1).Value.ToUpperInvariant()))
                        _at++;
                    operand = true;
                }
                else if (token.Kind == TokenKind.Symbol && !token.IsSymbol("*") && !token.IsSymbol("(") || token.Is("NOT") || token.Is("EXISTS")
                         || token.Is("DISTINCT") || token.Is("ALL") || token.Is("ANY") || token.Is("SOME"))
                {
                    // A prefix: -x, NOT x, EXISTS (…), ANY (…).
                    _at++;
                }
                else
                {
                    SkipExpressionToken(subqueries);
                    // A typed literal: DATE '2024-01-01', _utf8mb4'x'.
                    if (token.Kind == TokenKind.Word && Peek.Kind == TokenKind.String) _at++;
                    operand = true;
                }
            }
            else if (token.IsSymbol("(")) SkipExpressionToken(subqueries);
            else if (token.IsSymbol("["))
            {
                // An array's subscript or type: a[1], x::int[].
                for (int depth = 0; ; _at++)
                {
                    if (Peek.Kind == TokenKind.End) throw Expected("]");
                    if (Peek.IsSymbol("[")) depth++;
                    else if (Peek.IsSymbol("]") && --depth == 0) break;
                }
                _at++;
            }
            else if (token.IsSymbol("::"))
            {
                // PostgreSQL's cast: x::int, x::varchar(10), x::double precision, x::timestamp with time zone.
                _at++;
                ParseIdent();
                SkipWords("PRECISION", "VARYING");
                if ((Peek.Is("WITH") || Peek.Is("WITHOUT")) && PeekAt(1).Is("TIME")) { _at += 2; Expect("ZONE"); }
            }
            else if (token.Kind == TokenKind.Symbol || token.Text == "?")
            {
                // An operator, perhaps written as symbols side by side: ~*, !~, <=>.
                _at++;
                while (!token.IsSymbol(".") && Peek.Kind == TokenKind.Symbol && Peek.Offset == _tokens[_at - 1].End && !Peek.IsSymbol("(") && !Peek.IsSymbol(")") && !Peek.IsSymbol(",") && !Peek.IsSymbol(";"))
                    _at++;
                operand = false;
            }
            else if (token.Is("IS"))
            {
                // IS [NOT] NULL / TRUE / DISTINCT FROM ….
                _at++;
                Accept("NOT");
                if (Accept("DISTINCT")) Expect("FROM");
                operand = false;
            }
            else if (token.Is("NOT"))
            {
                // NOT IN / LIKE / BETWEEN …, or SQLite's x NOT NULL.
                _at++;
                Accept("NULL");
            }
            else if (token.Is("ISNULL") || token.Is("NOTNULL")) _at++;
            else if (token.Is("OVER") || token.Is("FILTER") || token.Is("WITHIN"))
            {
                // OVER (…) or OVER w, FILTER (WHERE …), WITHIN GROUP (ORDER BY …).
                _at++;
                Accept("GROUP");
                SkipExpressionToken(subqueries);
            }
            else if (token.Is("AT") && PeekAt(1).Is("TIME"))
            {
                _at += 2;
                Expect("ZONE");
                operand = false;
            }
            else if (token.Kind == TokenKind.Word && Operators.Contains(token.Value))
            {
                _at++;
                operand = false;
            }
            else if (alias && token.Is("AS"))
            {
                _at++;
                if (Peek.Kind == TokenKind.String) _at++;
                else ParseIdent();
                break;
            }
            else if (Ends(token)) break;
            else if (alias && (token.IsName || token.Kind == TokenKind.String))
            {
                _at++;
                CheckAfterAlias(token);
                break;
            }
            else throw Unexpected(token);
        }
        if (!operand) throw Expected("an expression");
        return Single(from, _at, subqueries);
    }

    /// <summary>Words of an interval's unit: DAY, HOUR_MINUTE, YEAR TO MONTH.</summary>
    private static readonly HashSet<string> Units = ["MICROSECOND", "MILLISECOND", "SECOND", "MINUTE", "HOUR", "DAY", "WEEK", "MONTH", "QUARTER", "YEAR"];

    /// <summary>CASE [x] WHEN … THEN … [ELSE …] END.</summary>
    private void ParseCase()
    {
        _at++;
        if (!Peek.Is("WHEN")) CheckedRun(stopAtComma: true, alias: false);
        Expect("WHEN");
        do
        {
            CheckedRun(stopAtComma: true, alias: false);
            Expect("THEN");
            CheckedRun(stopAtComma: true, alias: false);
        }
        while (Accept("WHEN"));
        if (Accept("ELSE")) CheckedRun(stopAtComma: true, alias: false);
        Expect("END");
    }

    /// <summary>
    /// An alias given without AS is followed by a comma or a clause, not another name: one of the two is a misspelt
    /// keyword (FRM in <c>SELECT name FRM customers</c>, WHER in <c>FROM customers c WHER id = 1</c>), and the error
    /// is at the one nearer a keyword.
    /// </summary>
    private void CheckAfterAlias(Token alias)
    {
        if (Peek.Kind is TokenKind.Number or TokenKind.String or TokenKind.QuotedName || Peek.Kind == TokenKind.Word && !Ends(Peek))
            throw Unexpected(KeywordDistance(alias) < KeywordDistance(Peek) ? alias : Peek);
    }

    /// <summary>How many letters a word of two or more is from the nearest clause keyword.</summary>
    private static int KeywordDistance(Token token) =>
        token.Kind != TokenKind.Word || token.Value.Length < 2 ? int.MaxValue
            : NotAliases.Concat(ClauseEnds).Min(keyword => Distance(token.Value.ToUpperInvariant(), keyword));

    /// <summary>The edit distance between two words.</summary>
    private static int Distance(string a, string b)
    {
        int[] row = [.. Enumerable.Range(0, b.Length + 1)];
        for (int i = 1; i <= a.Length; i++)
        {
            int diagonal = row[0];
            row[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int above = row[j];
                row[j] = Math.Min(Math.Min(above, row[j - 1]) + 1, diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = above;
            }
        }
        return row[b.Length];
    }
}
