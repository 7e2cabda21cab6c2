using System.Reflection;
using System.Text.RegularExpressions;
using SqlParser;
using SqlParser.Ast;
using SqlParser.Dialects;
using TordaTia.Sdk;
using AstParser = SqlParser.Parser;
using SqlParserException = SqlParser.ParserException;
using SqlParserStatements = SqlParser.Ast.Statement;

namespace TordaTia.Plugin.Database;

/// <summary>
/// Builds the project's model: reads its scripts (<see cref="SqlLexer"/>), describes what they declare
/// (<see cref="SqlStatements"/>), and checks what can be checked without a server: that an object is
/// declared once, and that what a definition names — a foreign key's table and columns, a view's tables,
/// an index's or trigger's table and columns, an object's schema — is in the project.
///
/// <para>A name out of the project's reach isn't reported: a platform's catalogues, a name of three parts,
/// Oracle's <c>DUAL</c>. A missing object or schema is an error, or a warning when the project references
/// other databases, which may define it.</para>
/// </summary>
internal sealed partial class SchemaBuilder
{
    /// <summary>A statement's syntax isn't what its dialect allows.</summary>
    public const string SyntaxError = "MDB001";
    /// <summary>A statement the parser can't read; its checks are skipped.</summary>
    public const string Unreadable = "MDB002";
    /// <summary>A CREATE statement that names nothing.</summary>
    public const string Unnamed = "MDB003";
    /// <summary>An object already declared.</summary>
    public const string Duplicate = "MDB010";
    /// <summary>A definition names an object the project doesn't declare.</summary>
    public const string UnresolvedObject = "MDB020";
    /// <summary>A definition names a column its table doesn't declare.</summary>
    public const string UnresolvedColumn = "MDB021";
    /// <summary>An object is in a schema the project doesn't declare.</summary>
    public const string UndefinedSchema = "MDB022";
    /// <summary>A statement that doesn't belong in the build.</summary>
    public const string NotInBuild = "MDB030";

    private readonly SqlProject _project;
    private readonly DatabasePlatform _platform;
    private readonly List<SqlObject> _objects = new();
    private readonly List<SchemaProblem> _problems = new();

    public SchemaBuilder(SqlProject project)
    {
        _project = project;
        _platform = _project.Platform;
    }

    /// <summary>What the checks found.</summary>
    public IReadOnlyList<SchemaProblem> Problems => _problems;

    /// <summary>Reads one file from disk.</summary>
    public void AddFile(string path) => AddScript(path, File.ReadAllText(path));

    /// <summary>Reads a script given as text — the path is only for where a problem is reported.</summary>
    public void AddScript(string path, string text)
    {
        // The text is tokenized once, and Split cuts the statements from those same tokens.
        List<SqlToken> tokens = SqlLexer.Tokenize(text, _platform);
        foreach (SqlStatement statement in SqlLexer.Split(text, tokens, _platform))
        {
            AddStatement(path, statement);
        }
    }

    /// <summary>
    /// Adds the object a statement declares, with what it names: a table's columns, keys and foreign keys, a view's
    /// tables (a WITH element's name reads that element, not a table), an index's table and columns. A statement that
    /// doesn't belong in the build, or names nothing, is reported.
    /// </summary>
    private void AddStatement(string file, SqlStatement statement)
    {
        SqlHeader header = SqlStatements.Read(statement);
        if (header.Kind is SqlStatementKind.Allowed)
        {
            return; // a statement the build has no hand in
        }

        if (header.Kind is SqlStatementKind.NotAllowed)
        {
            Report(file, statement.First, BuildProblemSeverity.Error, NotInBuild,
                $"A {statement.First.Text.ToUpperInvariant()} statement doesn't belong in the build, which describes the database's objects. " +
                "Move it to the post-deployment script (or a script outside the build).");
            return;
        }

        if (header.ObjectKind is not { } kind || header.Name is not { } name)
        {
            Report(file, statement.First, BuildProblemSeverity.Error, Unnamed, "This CREATE statement names no object.");
            return;
        }

        // Only tables, views and indexes are parsed for what they name; a PostgreSQL routine keeps its
        // arguments, for its signature.
        SqlParserStatements? statementAst = kind == SqlObjectKind.Table || kind == SqlObjectKind.View || kind == SqlObjectKind.Index
            ? Parse(file, statement) : null;

        // The object's position is its name's first part, where duplicate and schema problems are
        // reported. Schema is set only for a qualified name.
        var item = new SqlObject
        {
            Kind = kind,
            Schema = name.Parts.Count > 1 ? name.Schema : null,
            Name = name.Name,
            File = file,
            Line = name.Parts[0].Line,
            Column = name.Parts[0].Column,
            Definition = statement.Text,
            NameAsWritten = name,
            Table = header.Table?.ToString(),
            TableAsWritten = header.Table,
            Arguments = _platform == DatabasePlatform.PostgreSql && (kind == SqlObjectKind.Procedure || kind == SqlObjectKind.Function)
                ? ArgumentsAfter(statement, name) : null,
        };

        switch (statementAst)
        {
            case SqlParserStatements.CreateTable { Element: var table }:
                Describe(item, table, statement);
                break;
            case SqlParserStatements.CreateView view:
            {
                // A name spelled the same as a WITH element reads the element, so it isn't the schema's to resolve.
                var (refs, ctes) = TablesIn(view.Query);
                // Only a one-part name can read a WITH element, so a qualified name is always
                // kept. Element names compare case-insensitively.
                foreach (ObjectName reference in refs.Where(r => r.Values.Count != 1 || !ctes.Contains(r.Values[0].Value)))
                {
                    SqlName? named = FindName(statement, reference, after: header.Name.Last.End);
                    if (named is not null) { item.ReferencesAsWritten.Add(named); item.References.Add(named.ToString()); }
                }
                break;
            }
            // A column may be a plain expression — CREATE INDEX x ON t (LOWER(col)). Only a
            // named column pins an index to a column the project can check.
            case SqlParserStatements.CreateIndex { Element: var index }:
                // An expression that isn't a plain or qualified column gives null and is dropped.
                foreach (string column in (index.Columns ?? []).Select(c => ColumnOf(c.Expression)).OfType<string>())
                {
                    item.IndexColumns.Add(column);
                    // Searching from the end of the table's name keeps the index's own name from
                    // being taken for a column of the same spelling. With no table, the whole
                    // statement is searched.
                    item.IndexColumnsAsWritten.Add((column, FindToken(statement, column, after: header.Table?.Last.End ?? 0)));
                }
                break;
        }
        // An object is kept even when its statement couldn't be parsed, so it still counts for
        // duplicates and as a target of references.
        _objects.Add(item);
    }

    /// <summary>One CREATE TABLE's name, columns and constraints.</summary>
    private void Describe(SqlObject item, SqlParser.Ast.CreateTable table, SqlStatement statement)
    {
        // Each REFERENCES clause in the statement is matched to one foreign key only.
        item.Columns = [];
        // Holds the token indexes of REFERENCES keywords already given to a key.
        var usedReferences = new HashSet<int>();
        foreach (ColumnDef column in table.Columns)
        {
            // A column is nullable unless NOT NULL or an inline PRIMARY KEY says otherwise; UNIQUE
            // alone leaves it nullable.
            bool nullable = true;
            string? @default = null;
            foreach (ColumnOptionDef option in column.Options ?? [])
            {
                switch (option.Option)
                {
                    case ColumnOption.NotNull: nullable = false; break;
                    case ColumnOption.Default { Expression: var expression }: @default = expression.ToSql(); break;
                    case ColumnOption.Unique { IsPrimary: true }: nullable = false; item.PrimaryKey.Add(column.Name.Value); break;
                    case ColumnOption.ForeignKey foreign:
                        AddForeignKey(option.Name?.Value, new[] { column.Name.Value }, foreign.Name, (foreign.ReferredColumns ?? []).Select(c => c.Value), item, statement, usedReferences);
                        break;
                }
            }
            item.Columns.Add(new SqlColumn { Name = column.Name.Value, Type = column.DataType.ToSql(), Nullable = nullable, Default = @default });
        }
        foreach (TableConstraint constraint in table.Constraints ?? [])
        {
            switch (constraint)
            {
                case TableConstraint.Unique { IsPrimaryKey: true } key:
                    // A table-level key is appended after any inline one.
                    item.PrimaryKey.AddRange(key.Columns.Select(c => c.Value));
                    break;
                case TableConstraint.ForeignKey foreign:
                    AddForeignKey(foreign.Name?.Value, foreign.Columns.Select(c => c.Value), foreign.ForeignTable, (foreign.ReferredColumns ?? []).Select(c => c.Value), item, statement, usedReferences);
                    break;
            }
        }
    }

    /// <summary>Parses a statement in the platform's dialect; <c>null</c> when it can't be read, which is reported.</summary>
    private SqlParserStatements? Parse(string file, SqlStatement statement)
    {
        try
        {
            // Only the first statement the parser returns is used. An empty result gives null,
            // with nothing reported.
            return new AstParser().ParseSql(statement.Text.AsSpan(), DialectFor(_platform)).FirstOrDefault();
        }
        catch (SqlParserException error)
        {
            // The parser counts from the statement's start; the script's position
            // is the statement's plus that.
            int line = statement.First.Line + (int)Math.Max(0, error.Line - 1);
            int column = error.Line <= 1
                ? statement.First.Column + (int)Math.Max(0, error.Column - 1)
                : (int)error.Column;
            // The parser appends ", Line: n, Column: n" to the message.
            string detail = error.Message;
            // at > 0 keeps the whole message when the suffix is missing or is all of it. "Expected
            // ), found: x, Line: 2, Column: 4" becomes "Expected ), found: x".
            int at = detail.IndexOf(", Line:", StringComparison.Ordinal);
            string text = at > 0 ? detail[..at] : error.Message;
            // ANSI is the platform's own grammar here, so only there is a failure a syntax error.
            if (_platform == DatabasePlatform.Iso)
            {
                _problems.Add(new SchemaProblem(file, line, column, BuildProblemSeverity.Error, SyntaxError,
                           $"Syntax error: {text}."));
            }
            else
            {
                // The platform's own dialect may accept what the parser doesn't: a warning, not an error.
                _problems.Add(new SchemaProblem(file, line, column, BuildProblemSeverity.Warning, Unreadable,
                           $"{DatabaseHost.ProductName} couldn't read this statement ({text}), so its checks skip it; {_project.PlatformInfo.DisplayName} checks it when it's deployed."));
            }
            return null;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Anything else the parser throws skips the statement's checks too.
            Report(file, statement.First, BuildProblemSeverity.Warning, Unreadable,
                   $"{DatabaseHost.ProductName} couldn't read this statement ({error.Message}), so its checks skip it.");
            return null;
        }
    }

    /// <summary>The parser's dialect for a platform — a generic one where the platform has none.</summary>
    internal static Dialect DialectFor(DatabasePlatform platform) => platform switch
    {
        DatabasePlatform.Iso => new AnsiDialect(),
        DatabasePlatform.PostgreSql => new PostgreSqlDialect(),
            DatabasePlatform.SqlServer => new MsSqlDialect(),
            DatabasePlatform.MySql or DatabasePlatform.MariaDb => new MySqlDialect(),
            DatabasePlatform.Sqlite => new SQLiteDialect(),
            _ => new GenericDialect(),
        };

    /// <summary>
    /// Checks the objects against each other and returns the model. Names are compared by their meaning
    /// (<see cref="SqlNames"/>), not by how they are delimited, and a schema declared anywhere in the
    /// project satisfies a reference to it.
    /// </summary>
    public SchemaModel Check()
    {
        string? defaultSchema = _project.PlatformInfo.DefaultSchema;
        // Only on these platforms is a name's qualifier checked as a schema.
        bool schemasAreNamed = _platform is DatabasePlatform.Iso or DatabasePlatform.PostgreSql or DatabasePlatform.SqlServer;
        // When the project references other databases, a missing object or schema may be defined
        // there, so it is only a warning. A missing column stays an error.
        BuildProblemSeverity severity = _project.References.Count > 0 ? BuildProblemSeverity.Warning : BuildProblemSeverity.Error;
        string inReferenced = _project.References.Count > 0 ? " (or the databases it references)" : "";

        string TableKey(SqlName name)
        {
            // A one-part name takes the platform's default schema, so t and dbo.t share a key
            // where the default schema is dbo. With no default, the schema part is empty. Of three
            // or more parts, only the last two count.
            string schema = name.Parts.Count > 1
                ? SqlNames.Key(_platform, name.Parts[^2])
                : defaultSchema is not null ? SqlNames.Key(_platform, defaultSchema, quoted: false) : "";
            return schema + "." + SqlNames.Key(_platform, name.Last);
        }

        // An index is keyed with its table, so one index name may be used on two tables. Schemas,
        // triggers, routines and bodies each have their own key space. Arguments is set only on
        // PostgreSQL procedures and functions, and it tells their overloads apart.
        string Key(SqlObject o) => o.Kind switch
        {
            SqlObjectKind.Schema => "schema:" + SqlNames.Key(_platform, o.NameAsWritten.Last),
            SqlObjectKind.Index => "index on " + (o.TableAsWritten is { } table ? TableKey(table) : "") + ":" + TableKey(o.NameAsWritten),
            SqlObjectKind.Trigger => "trigger:" + TableKey(o.NameAsWritten),
            _ when o.Arguments is not null => "routine:" + TableKey(o.NameAsWritten) + o.Arguments,
            _ when o.Kind is SqlObjectKind.Type or SqlObjectKind.Package && BodyHeader().IsMatch(o.Definition) => "body:" + TableKey(o.NameAsWritten),
            _ => "object:" + TableKey(o.NameAsWritten),
        };

        var byKey = new Dictionary<string, SqlObject>();
        foreach (SqlObject o in _objects)
        {
            // The first declaration in script order is kept. Each later one is reported at its own
            // name and left out of byKey, so the reference checks below never see it, though it
            // stays in the returned model.
            if (byKey.TryGetValue(Key(o), out SqlObject? earlier))
            {
                Report(o.File, o.NameAsWritten.Parts[0], BuildProblemSeverity.Error, Duplicate,
                    $"{Describe(o)} is already defined in {Relative(earlier.File)} (line {earlier.Line}).");
            }
            else
            {
                byKey[Key(o)] = o;
            }
        }

        // Whether a name is out of the project's reach: a name of three or more parts, one in a platform's
        // schema the project doesn't declare, PostgreSQL's pg_ catalogues, Oracle's DUAL.
        bool InSchema(SqlName name)
        {
            // A name of three or more parts names another database.
            if (name.Parts.Count > 2)
            {
                return true;
            }
            // A platform's schema other than the default one is out of reach only while the project
            // doesn't declare a schema of that name.
            if (name.Parts.Count == 2 && SystemSchemas.Contains(name.Parts[0].Value) &&
                !string.Equals(name.Parts[0].Value, defaultSchema, StringComparison.OrdinalIgnoreCase) &&
                !byKey.ContainsKey("schema:" + SqlNames.Key(_platform, name.Parts[0])))
            {
                return true;
            }
            // Only an unqualified pg_ name passes here; a qualified one goes through the schema
            // test above.
            if (_platform == DatabasePlatform.PostgreSql && name.Parts.Count == 1 && name.Name.StartsWith("pg_", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // DUAL matches whatever its qualifier.
            return _platform == DatabasePlatform.Oracle && name.Name.Equals("DUAL", StringComparison.OrdinalIgnoreCase);
        }

        // Only object: keys are looked up, so an index, trigger, routine, body or schema never
        // satisfies a reference. A name found with another kind counts as missing.
        SqlObject? Resolve(SqlName name, params SqlObjectKind[] kinds) =>
            byKey.GetValueOrDefault("object:" + TableKey(name)) is { } found && kinds.Contains(found.Kind) ? found : null;

        // Whether a name is one the project can resolve.
        bool Reference(SqlName r) => !InSchema(r);

        foreach (SqlObject item in byKey.Values)
        {
            // On a platform with schemas, a two-part name's qualifier is its schema, which the project
            // must declare unless it is one the platform brings with it.
            if (schemasAreNamed && item.Kind is not SqlObjectKind.Schema && item.NameAsWritten.Parts.Count == 2)
            {
                SqlToken qualifier = item.NameAsWritten.Parts[0];
                // Only two-part names are checked, and only on the platforms in schemasAreNamed.
                if (!SystemSchemas.Contains(qualifier.Value) &&
                    !byKey.ContainsKey("schema:" + SqlNames.Key(_platform, qualifier)))
                {
                    Report(item.File, qualifier, severity, UndefinedSchema,
                        $"The schema {qualifier.Value} isn't defined in the project{inReferenced}: add it (Add › Schema).");
                }
            }

            switch (item.Kind)
            {
                case SqlObjectKind.Table:
                    foreach (SqlForeignKey foreign in item.ForeignKeys)
                    {
                        // When no REFERENCES clause was found in the tokens, Target is null.
                        // Problems are then reported at the file's start, and the referenced table
                        // isn't checked.
                        SqlToken? at = foreign.Target?.Parts[0];
                        // The key's own columns must be the table's.
                        foreach (string column in foreign.Columns.Where(c => !HasColumn(item, c)))
                        {
                            Report(item.File, at, BuildProblemSeverity.Error, UnresolvedColumn,
                                $"The foreign key's column {column} isn't a column of {item.QualifiedName}.");
                        }
                        if (foreign.Target is { } target && !InSchema(target))
                        {
                            SqlObject? referenced = Resolve(target, SqlObjectKind.Table);
                            if (referenced is null)
                            {
                                Report(item.File, at, severity, UnresolvedObject,
                                    $"{Describe(item)} has a foreign key to the table {target}, which isn't defined in the project{inReferenced}.");
                            }
                            else
                            {
                            // A referenced table whose statement wasn't parsed has no columns.
                            // HasColumn then accepts any column, and the primary-key test below is
                            // skipped.
                            foreach (string column in foreign.ReferencedColumns.Where(c => !HasColumn(referenced, c)))
                            {
                                Report(item.File, at, BuildProblemSeverity.Error, UnresolvedColumn,
                                    $"The foreign key refers to {column}, which isn't a column of {referenced.QualifiedName}.");
                            }
                            // A key that names no columns refers to its referent's primary key: only one
                            // that names nothing and has nothing to name is wrong.
                            if (foreign.ReferencedColumns.Count == 0 && referenced.Columns is not null && referenced.PrimaryKey.Count == 0)
                            {
                                Report(item.File, at, BuildProblemSeverity.Error, UnresolvedColumn,
                                    $"The foreign key names no columns, and {referenced.QualifiedName} has no primary key for it to refer to.");
                            }
                            }
                        }
                    }
                    break;
                case SqlObjectKind.Index:
                case SqlObjectKind.Trigger:
                    // An index or trigger may be on a view as well as on a table.
                    if (item.TableAsWritten is { } named && !InSchema(named))
                    {
                        SqlObject? table = Resolve(named, SqlObjectKind.Table, SqlObjectKind.View);
                        if (table is null)
                        {
                            Report(item.File, named.Parts[0], severity, UnresolvedObject,
                                $"{Describe(item)} is on the table {named}, which isn't defined in the project{inReferenced}.");
                        }
                        else
                        {
                            // IndexColumnsAsWritten is filled only for indexes, so a trigger is
                            // checked for its table alone.
                            foreach ((string column, SqlToken? at) in item.IndexColumnsAsWritten.Where(c => !HasColumn(table, c.Name)))
                            {
                                Report(item.File, at ?? named.Parts[0], BuildProblemSeverity.Error, UnresolvedColumn,
                                    $"{column} isn't a column of {table.QualifiedName}.");
                            }
                        }
                    }
                    break;
                case SqlObjectKind.View:
                    // Each name a view reads that the project can resolve must be a table, view or synonym of it.
                    foreach (SqlName reference in item.ReferencesAsWritten.Where(Reference))
                    {
                        if (Resolve(reference, SqlObjectKind.Table, SqlObjectKind.View, SqlObjectKind.Synonym) is null)
                        {
                            Report(item.File, reference.Parts[0], severity, UnresolvedObject,
                                $"{Describe(item)} reads {reference}, which isn't a table or view defined in the project{inReferenced}.");
                        }
                    }
                    break;
            }
        }

        // Files are kept relative to the project's directory.
        foreach (SqlObject item in _objects.Where(o => Path.IsPathRooted(o.File)))
        {
            // This runs after the checks, so problems keep the paths as they were given. Only
            // rooted paths are made relative.
            item.File = Relative(item.File);
        }
        return new SchemaModel
        {
            Project = _project.Name,
            Platform = _platform,
            Objects = _objects.ToList(),
            PreDeploy = _project.PreDeploy.Select(Relative).ToList(),
            PostDeploy = _project.PostDeploy.Select(Relative).ToList(),
        };

        static string Describe(SqlObject item) =>
            $"The {(item.Kind == SqlObjectKind.Procedure ? "procedure" : item.Kind.ToString().ToLowerInvariant())} {item.NameAsWritten}";
    }

    private string Relative(string path) => Path.GetRelativePath(_project.Directory, path);

    /// <summary>
    /// Reports a problem at <paramref name="at"/>'s position, or at the file's start when there is none.
    /// </summary>
    private void Report(string file, SqlToken? at, BuildProblemSeverity severity, string code, string message) =>
        _problems.Add(new SchemaProblem(file, at?.Line ?? 1, at?.Column ?? 1, severity, code, message));

    /// <summary>
    /// A table with no columns read accepts every column. Otherwise names compare by their key, or
    /// by their exact text.
    /// </summary>
    private bool HasColumn(SqlObject table, string column) =>
        table.Columns is null || table.Columns.Any(c => SqlNames.Key(_platform, c.Name, quoted: false) == SqlNames.Key(_platform, column, quoted: false) || c.Name == column);

    /// <summary>A column expression's column name, when it is one: as written, or the last part of a qualified one.</summary>
    private static string? ColumnOf(Expression expression) => expression switch
    {
        Expression.Identifier identifier => identifier.Ident.Value,
        Expression.CompoundIdentifier column => column.Idents[^1].Value,
        _ => null,
    };

    /// <summary>
    /// Every table a query reads, as the parse tree names them, and the names a WITH gives its tables, so that a
    /// reference to a name it defines is a reference to that and not to a table of the same name.
    /// </summary>
    private static (List<ObjectName> References, HashSet<string> Ctes) TablesIn(object? query)
    {
        var tables = new List<ObjectName>();
        var ctes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        Gather(query, tables, ctes, seen);
        return (tables, ctes);
    }

    /// <summary>The name as written in the statement's tokens, at or after <paramref name="after"/>, that matches a name
    /// the parser read.</summary>
    private static SqlName? FindName(SqlStatement statement, ObjectName name, int after)
    {
        IReadOnlyList<SqlToken> tokens = statement.Tokens;
        for (int index = 0; index < tokens.Count; index++)
        {
            // ReadName moves index past the whole name, so a part of a longer name is never
            // matched alone. Starting at after skips the view's own name, which may be spelled
            // like a table it reads.
            if (tokens[index].Offset >= after && tokens[index].IsName &&
                SqlStatements.ReadName(tokens, ref index) is { } found)
            {
                if (found.Parts.Count == name.Values.Count && found.Parts.Zip(name.Values).All(p => p.First.Value == p.Second.Value))
                {
                    return found;
                }
                // ReadName left index on the token after the name, which the loop's step would skip.
                index--;
            }
        }
        return null;
    }

    /// <summary>A statement's next reference to <paramref name="target"/>, so two references to the same table aren't the same one.</summary>
    private static SqlName? FindReference(SqlStatement statement, ObjectName target, HashSet<int> used)
    {
        IReadOnlyList<SqlToken> tokens = statement.Tokens;
        // The loop stops one short of the end, because a REFERENCES needs a name after it.
        for (int index = 0; index < tokens.Count - 1; index++)
        {
            if (tokens[index].Is("REFERENCES") && !used.Contains(index))
            {
                int at = index + 1;
                // Parts are compared by their exact text, and only a name with the same number of
                // parts matches.
                if (SqlStatements.ReadName(tokens, ref at) is { } named && named.Parts.Select(p => p.Value).SequenceEqual(target.Values.Select(v => v.Value)))
                {
                    // The keyword's index is marked, so a second key to the same table takes the
                    // next clause. Keys are matched in the order Describe adds them: column keys
                    // first, then table constraints.
                    used.Add(index);
                    return named;
                }
            }
        }
        return null;
    }

    /// <summary>A PostgreSQL routine's parameter list as written, lower-cased, as the key's suffix that tells two overloads
    /// apart; <c>()</c> where the name isn't followed by one. Read from the statement's tokens.</summary>
    private static string ArgumentsAfter(SqlStatement statement, SqlName name)
    {
        IReadOnlyList<SqlToken> tokens = statement.Tokens;
        // FindIndex gives -1 when the name's last token isn't found, so open is 0 and the test
        // below returns ().
        int open = tokens.ToList().FindIndex(t => t.Offset == name.Last.Offset) + 1;
        if (open <= 0 || open >= tokens.Count || !tokens[open].IsSymbol("("))
        {
            return "()";
        }

        int depth = 0;
        var parameters = new List<string>();
        for (int index = open; index < tokens.Count; index++)
        {
            // Each token is added before the depth test, so both parentheses are kept: CREATE
            // FUNCTION f(a INT, b TEXT) gives "( a int , b text )". A nested parenthesis, as in
            // NUMERIC(10,2), raises the depth, so its ) doesn't end the list.
            parameters.Add(tokens[index].Text.ToLowerInvariant());
            if (tokens[index].IsSymbol("("))
            {
                depth++;
            }
            else if (tokens[index].IsSymbol(")") && --depth == 0)
            {
                break;
            }
        }
        // With no closing parenthesis the loop runs to the statement's last token, and all of it
        // is joined.
        return string.Join(" ", parameters);
    }

    /// <summary>A PACKAGE BODY or a TYPE BODY, keyed apart from its specification.</summary>
    [GeneratedRegex(@"^\s*CREATE\s+(?:OR\s+REPLACE\s+)?(?:(?:NON)?EDITIONABLE\s+)?(?:PACKAGE|TYPE)\s+BODY\b", RegexOptions.IgnoreCase)]
    private static partial Regex BodyHeader();

    /// <summary>The first name token of that text at or after <paramref name="after"/>, when the statement holds one.</summary>
    private static SqlToken? FindToken(SqlStatement statement, string value, int after) => statement.Tokens
        .Where(t => t.Offset >= after && t.IsName && t.Value.Equals(value, StringComparison.OrdinalIgnoreCase))
        .Cast<SqlToken?>()
        .FirstOrDefault();

    // The schemas the platforms bring with them.
    private static readonly HashSet<string> SystemSchemas = new(StringComparer.OrdinalIgnoreCase)
    {
        "information_schema", "pg_catalog", "pg_toast", "sys", "mysql", "performance_schema", "dbo", "public", "guest",
    };

    /// <summary>
    /// Adds a foreign key — declared on the table or on a column — to <paramref name="item"/>, with the REFERENCES clause
    /// of the statement it was written with; each clause is matched to one key only.
    /// </summary>
    private static void AddForeignKey(string? constraint, IEnumerable<string> columns, ObjectName target, IEnumerable<string> referred, SqlObject item, SqlStatement statement, HashSet<int> usedReferences)
    {
        item.ForeignKeys.Add(new SqlForeignKey
        {
            Name = constraint,
            Columns = columns.ToList(),
            ReferencedTable = string.Join(".", target.Values.Select(v => v.Value)),
            ReferencedColumns = referred.ToList(),
            Target = FindReference(statement, target, usedReferences),
        });
    }

    /// <summary>Every table a node reads, as the parse tree names them, and the names a WITH gives. A node is visited
    /// once: a statement can hold the same subquery twice.</summary>
    private static void Gather(object? node, List<ObjectName> tables, HashSet<string> ctes, HashSet<object> seen)
    {
        // A string is stopped here because it is also a collection and would otherwise be walked
        // character by character. Primitives and enums hold no table. The seen set compares by
        // reference, so a node reached twice is walked once and a cycle ends.
        if (node is null || node is string || node.GetType().IsPrimitive || node.GetType().IsEnum || !seen.Add(node))
        {
            return;
        }
        switch (node)
        {
            // A name with an argument list is a call in FROM, not a table. It isn't gathered, and
            // its arguments are walked like any other node.
            case TableFactor.Table { Args: null } table:
                tables.Add(table.Name);
                // The table's name isn't walked into, since its parts hold nothing more to gather.
                return;
            case CommonTableExpression cte:
                ctes.Add(cte.Alias.Name.Value);
                // There is no return here: the element's own query is walked on, so the tables it
                // reads are gathered too.
                break;
        }
        if (node is System.Collections.IEnumerable collection)
        {
            foreach (object? item in collection)
            {
                Gather(item, tables, ctes, seen);
            }
            return;
        }
        // Only the parser's own types are walked into.
        if (node.GetType().Namespace?.StartsWith(nameof(SqlParser), StringComparison.Ordinal) != true)
        {
            return;
        }
        foreach (PropertyInfo property in node.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // An indexer can't be read without arguments, and EqualityContract, a record's own
            // member, isn't part of the tree.
            if (property.GetIndexParameters().Length == 0 && property.Name != "EqualityContract")
            {
                Gather(property.GetValue(node), tables, ctes, seen);
            }
        }
    }

}
