/*
 * Checks the database plug-in's rule layer piece by piece: a PostgreSQL-dialect parse of single
 * statements, the project build's name checks, each platform's schema compare and the SQL it
 * plans, the script lexer and the saved connection list. Compare calls take the wanted schema
 * first and the current one second, and the statements they plan turn the second into the first.
 * Most inputs are built in memory through the Table and Schema helpers below.
 */
using SqlParser.Ast;
using TordaTia.Tests;

namespace TordaTia.Plugin.Database.Tests;

/// <summary>The rules the jobs rest on: the SQL parser, each platform's compare and scripts, the lexer, the
/// connection store.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Every parse here uses the PostgreSQL dialect, whatever platform the surrounding test is
    /// about.
    /// </summary>
    private static List<Statement> Parse(string sql) => new SqlParser.Parser().ParseSql(sql, new SqlParser.Dialects.PostgreSqlDialect());

    [Fact]
    public void ParserReadsATablesColumnsKeysAndForeignKeys()
    {
        // The one statement mixes column-level PRIMARY KEY, NOT NULL, REFERENCES, DEFAULT and
        // CHECK with table-level constraints and a WITH clause, so a single parse covers each kind
        // of option the asserts read.
        var table = Assert.IsType<Statement.CreateTable>(Assert.Single(Parse("""
            CREATE TABLE IF NOT EXISTS shop.orders (
              id int PRIMARY KEY,
              customer int NOT NULL REFERENCES shop.customers (id) ON DELETE CASCADE,
              placed timestamp with time zone DEFAULT now(),
              total numeric(10, 2) CHECK (total >= 0),
              CONSTRAINT orders_customer FOREIGN KEY (customer, placed) REFERENCES history (who, at),
              UNIQUE (customer, placed)
            ) WITH (fillfactor = 70);
            """))).Element;

        Assert.Equal(["shop", "orders"], table.Name.Values.Select(v => v.Value));
        // Types come back in the text ToSql writes: a multi-word type stays whole, and numeric
        // keeps its precision and scale as numeric(10, 2).
        Assert.Equal(["int", "int", "timestamp with time zone", "numeric(10, 2)"], table.Columns.Select(c => c.DataType.ToSql()));
        // A column's PRIMARY KEY reads as a Unique option, and it is that column's only option.
        Assert.IsType<ColumnOption.Unique>(table.Columns[0].Options!.Single().Option);
        // Index 1, because NOT NULL is the column's first option and REFERENCES its second.
        var references = Assert.IsType<ColumnOption.ForeignKey>(table.Columns[1].Options![1].Option);
        Assert.Equal("shop.customers", references.Name.ToString());
        Assert.Equal("now()", Assert.IsType<ColumnOption.Default>(table.Columns[2].Options!.Single().Option).Expression.ToSql());
        var foreign = Assert.IsType<TableConstraint.ForeignKey>(table.Constraints![0]);
        // The table-level key keeps its constraint name and its referred columns in order, so
        // history (who, at) joins to who,at.
        Assert.Equal(("orders_customer", "history", "who,at"), (foreign.Name!.Value, foreign.ForeignTable.ToString(), string.Join(",", foreign.ReferredColumns!.Select(c => c.Value))));
        // The table-level UNIQUE is the second constraint and is not flagged as a primary key.
        Assert.False(Assert.IsType<TableConstraint.Unique>(table.Constraints[1]).IsPrimaryKey);
    }

    [Fact]
    public void ParserReadsIndexColumnsAndPassesOverOtherStatements()
    {
        // Three statements go in but only the index comes out: GRANT and the dollar-quoted
        // function are passed over rather than failing the parse.
        var statements = Parse("GRANT ALL ON t TO x; CREATE UNIQUE INDEX ix ON t (a.b DESC, lower(c)); CREATE FUNCTION f() RETURNS int AS $$ SELECT 1; $$ LANGUAGE sql;");

        var index = Assert.IsType<Statement.CreateIndex>(Assert.Single(statements)).Element;
        Assert.IsType<Expression.CompoundIdentifier>(index.Columns![0].Expression);
        // DESC reads as Asc being false.
        Assert.False(index.Columns[0].Asc);
        // A function call in an index is kept as raw text, not as a column name.
        Assert.Equal("lower(c)", Assert.IsType<Expression.Raw>(index.Columns[1].Expression).ToSql());
    }

    [Fact]
    public void ParserSaysWhereAStatementGoesWrong()
    {
        // The column list is never closed, so the parser runs out of input.
        var error = Assert.Throws<SqlParser.ParserException>(() => Parse("CREATE TABLE t (\n  id int,\n  name text"));
        Assert.Equal((3, 12), ((int)error.Line, (int)error.Column));
        Assert.EndsWith("found: EOF, Line: 3, Column: 12", error.Message);
    }

    /// <summary>A view's names are checked through the parse tree: a WITH element isn't a table, a subquery's table
    /// is, and an index on an expression names no column.</summary>
    [Fact]
    public void BuildResolvesWhatViewsAndIndexesRead()
    {
        // t is the only table; v reads it through the WITH name recent and reads gone from a
        // subquery; by_name indexes an expression and by_nothing names a column t lacks.
        var project = Servers.Project(DatabasePlatform.PostgreSql,
            ("t.sql", "CREATE TABLE t (id int, name text);"),
            ("v.sql", "CREATE VIEW v AS WITH recent AS (SELECT id FROM t) SELECT r.id FROM recent r WHERE r.id IN (SELECT id FROM gone);"),
            ("i.sql", "CREATE INDEX by_name ON t (lower(name)); CREATE INDEX by_nothing ON t (nothing);"));
        var output = new RecordingPane();

        // The result is 1 while the pane holds two error lines: recent and lower(name) raise none,
        // and only gone and nothing do.
        Assert.Equal(1, DatabaseBuildProvider.BuildModel(project, null, output));
        Assert.Equal(2, output.Text.Split('\n').Count(l => l.Contains(": error ")));
        Assert.Contains("reads gone, which isn't a table or view defined in the project", output.Text);
        Assert.Contains("nothing isn't a column of t", output.Text);
    }

    [Fact]
    public void PostgreSqlAddsEnumValuesInPlaceOnlyWhenTheOldOnesKeepTheirOrder()
    {
        // Builds the same type each time, public.mood with kind 'e', from the listed values in
        // order.
        DbType Enum(params string[] values) => new("public", "mood", "public.mood", 'e', "CREATE TYPE public.mood AS ENUM (" + string.Join(", ", values) + ")", values);

        // New values are placed by their neighbours in the wanted order: calm is first, so it goes
        // BEFORE the first old value sad, and glad follows happy, so it goes AFTER it.
        Assert.Equal(["ALTER TYPE public.mood ADD VALUE 'calm' BEFORE 'sad'", "ALTER TYPE public.mood ADD VALUE 'glad' AFTER 'happy'"],
            PostgreSqlSchemaCompare.AddEnumValues(Enum("calm", "sad", "happy", "glad"), Enum("sad", "happy")));
        // Null when the old values swap places or when one is dropped, since ADD VALUE can only
        // insert.
        Assert.Null(PostgreSqlSchemaCompare.AddEnumValues(Enum("happy", "sad"), Enum("sad", "happy")));
        Assert.Null(PostgreSqlSchemaCompare.AddEnumValues(Enum("sad"), Enum("sad", "happy")));

        var schema = (DbType type) => { var s = new DatabaseSchema(); s.Types.Add(type); return s; };
        // Through Compare, a value appended at the end is planned as the same in-place statement.
        var comparison = PostgreSqlSchemaCompare.Compare(schema(Enum("sad", "happy", "glad")), schema(Enum("sad", "happy")), new PublishOptions());
        Assert.Equal(["ALTER TYPE public.mood ADD VALUE 'glad' AFTER 'happy'"], comparison.Statements());
    }

    /// <summary>
    /// Every table goes in schema s and uses its name as its qualified name too; no constraints
    /// means an empty list, and options carries platform text such as SQLite's CREATE statement.
    /// </summary>
    private static DbTable Table(string name, IReadOnlyList<DbColumn> columns, IReadOnlyList<DbConstraint>? constraints = null, string? options = null) =>
        new("s", name, name, null, columns, constraints ?? [], options);

    private static DatabaseSchema Schema(params DbTable[] tables)
    {
        var schema = new DatabaseSchema();
        schema.Tables.AddRange(tables);
        return schema;
    }

    [Fact]
    public void MySqlAddsAColumnAfterItsNeighbourAndGuardsAChangedType()
    {
        // Each column's Definition is its type followed by DEFAULT NULL, the text the ALTER
        // statements repeat.
        DbColumn Column(string name, string type) => new(name, "`" + name + "`", type, false, null, null, "", Definition: type + " DEFAULT NULL");
        var project = Schema(Table("t", [Column("a", "int(11)"), Column("b", "varchar(10)"), Column("c", "bigint(20)")]));
        var database = Schema(Table("t", [Column("a", "int(11)"), Column("c", "int(11)")]));

        // PlannedStatements is used so the guard's StopMessage can be read as well as its SQL.
        var statements = MySqlSchemaCompare.Compare(project, database, new PublishOptions()).PlannedStatements();

        // The guard comes first: c changes from int(11) to bigint(20), so a check for any row in t
        // precedes the changes; b is then added AFTER a, its neighbour in the project, and c is
        // redefined in full with MODIFY COLUMN.
        Assert.Equal(["SELECT 1 FROM t LIMIT 1", "ALTER TABLE t ADD COLUMN `b` varchar(10) DEFAULT NULL AFTER `a`", "ALTER TABLE t MODIFY COLUMN `c` bigint(20) DEFAULT NULL"],
            statements.Select(s => s.Sql));
        Assert.NotNull(statements[0].StopMessage);
    }

    [Fact]
    public void SqliteAddsColumnsAtTheEndAndRebuildsOtherwise()
    {
        DbColumn Column(string name) => new(name, name, "TEXT", false, null, null, "");
        // The table's options hold its CREATE TABLE text; the third case shows that differences of
        // case, spacing and a trailing semicolon in that text are ignored.
        DbTable Create(string sql, params string[] columns) => Table("t", [.. columns.Select(Column)], options: sql);

        var added = SqliteSchemaCompare.Compare(Schema(Create("CREATE TABLE t (a TEXT, b TEXT)", "a", "b")), Schema(Create("CREATE TABLE t (a TEXT)", "a")), new PublishOptions());
        var moved = SqliteSchemaCompare.Compare(Schema(Create("CREATE TABLE t (b TEXT, a TEXT)", "b", "a")), Schema(Create("create table t (a text)", "a")), new PublishOptions());
        var same = SqliteSchemaCompare.Compare(Schema(Create("CREATE TABLE t (a TEXT)", "a")), Schema(Create("create  table t ( a text ) ;", "a")), new PublishOptions());

        Assert.Equal(["ALTER TABLE t ADD COLUMN b TEXT"], added.Statements());
        // b must come before a, which ADD COLUMN can't do, so the table is rebuilt as
        // t_tordatia_new: only a, the column both sides share, is copied, then the old table is
        // dropped and the new one renamed into its place.
        Assert.Equal(["CREATE TABLE t_tordatia_new (b TEXT, a TEXT)", "INSERT INTO t_tordatia_new (a) SELECT a FROM t", "DROP TABLE t", "ALTER TABLE t_tordatia_new RENAME TO t"],
            moved.Statements());
        Assert.Empty(same.Differences);
    }

    [Fact]
    public void SqlServerMatchesSystemNamedConstraintsByWhatTheySay()
    {
        DbColumn id = new("id", "[id]", "int", true, null, "", "");
        var project = Schema(Table("[s].[t]", [id], [new DbConstraint("PK__t__1", "[PK__t__1]", 'p', "PRIMARY KEY CLUSTERED ([id])", SystemNamed: true)]));
        var database = Schema(Table("[s].[t]", [id], [new DbConstraint("PK__t__2", "[PK__t__2]", 'p', "PRIMARY KEY CLUSTERED ([id])", SystemNamed: true)]));

        // Both keys are system-named and differ only in name, so they are matched by their
        // definition and no difference is found.
        Assert.True(SqlServerSchemaCompare.Compare(project, database, new PublishOptions()).IsEmpty);
        // The table's script holds a GO batch separator.
        Assert.Contains("GO", SqlServerScripts.Script(project).Single().Text);
    }

    [Fact]
    public void SqlServerDropsTheForeignKeysOfDroppedTablesBeforeTheTables()
    {
        DbColumn id = new("id", "[id]", "int", true, null, "", "");
        var parent = Table("[s].[p]", [id], [new DbConstraint("p_pk", "[p_pk]", 'p', "PRIMARY KEY CLUSTERED ([id])")]);
        var child = Table("[s].[c]", [id], [new DbConstraint("c_p", "[c_p]", 'f', "FOREIGN KEY ([id]) REFERENCES [s].[p] ([id])")]);

        // The project is empty and the database holds p and c, where c's key references p;
        // dropping is allowed and not blocked for data loss.
        var statements = SqlServerSchemaCompare.Compare(new DatabaseSchema(), Schema(parent, child),
            new PublishOptions { DropObjectsNotInSource = true, BlockOnPossibleDataLoss = false }).Statements();

        // c's foreign key is dropped first, which lets p go before c even though c refers to it.
        Assert.Equal(["ALTER TABLE [s].[c] DROP CONSTRAINT [c_p]", "DROP TABLE [s].[p]", "DROP TABLE [s].[c]"], statements);
    }

    [Fact]
    public void OracleCreatesForeignKeysLastAndModifiesOnlyWhatChanged()
    {
        DbColumn Column(string name, string type, bool notNull = false) => new(name, name, type, notNull, null, "", "");
        var parent = Table("P", [Column("ID", "NUMBER(10)", true)], [new DbConstraint("P_PK", "P_PK", 'p', "PRIMARY KEY (ID)")]);
        var child = Table("C", [Column("ID", "NUMBER(10)", true), Column("P", "NUMBER(10)")], [new DbConstraint("C_P", "C_P", 'f', "FOREIGN KEY (P) REFERENCES P (ID)")]);
        var oldChild = Table("C", [Column("ID", "NUMBER(10)", true), Column("P", "NUMBER(5)")]);

        // The child is listed before its parent, yet its foreign key is still the last statement,
        // after both tables exist.
        var created = OracleSchemaCompare.Compare(Schema(child, parent), new DatabaseSchema(), new PublishOptions()).Statements();
        // Only P's type differs between the old and new C, so ID is left alone; the old C has no
        // constraint, so C_P is added.
        var changed = OracleSchemaCompare.Compare(Schema(child), Schema(oldChild), new PublishOptions { BlockOnPossibleDataLoss = false }).Statements();

        Assert.Equal("ALTER TABLE C ADD CONSTRAINT C_P FOREIGN KEY (P) REFERENCES P (ID)", created[^1]);
        Assert.Equal(["ALTER TABLE C MODIFY (P NUMBER(10))", "ALTER TABLE C ADD CONSTRAINT C_P FOREIGN KEY (P) REFERENCES P (ID)"], changed);
        // A PL/SQL block ending in END; gets a line holding a single slash after it.
        Assert.Equal("CREATE OR REPLACE PROCEDURE p IS BEGIN NULL; END;\n/", OracleDriver.Terminate("CREATE OR REPLACE PROCEDURE p IS BEGIN NULL; END;"));
        // A plain statement keeps one semicolon: the space and the doubled semicolon are removed.
        Assert.Equal("CREATE SEQUENCE s;", OracleDriver.Terminate("CREATE SEQUENCE s ;;"));
    }

    [Fact]
    public void LexerSplitsStatementsButNotInsideStringsCommentsOrBodies()
    {
        // Semicolons sit inside a string literal, a line comment and a dollar-quoted body; only
        // the ones outside them end statements, and the final SELECT 2 counts without one.
        const string Script = "SELECT ';' AS a; -- ; not here\nCREATE FUNCTION f() RETURNS int AS $$ BEGIN RETURN 1; END $$ LANGUAGE plpgsql;\nSELECT 2";

        var statements = SqlLexer.Split(Script, SqlLexer.Tokenize(Script, DatabasePlatform.PostgreSql), DatabasePlatform.PostgreSql);

        Assert.Equal(3, statements.Count);
        Assert.StartsWith("CREATE FUNCTION", statements[1].Text);
        // First is the statement's first token; lines count from 1, so SELECT 2 on the third line
        // reads 3.
        Assert.Equal(3, statements[2].First.Line);
    }

    [Fact]
    public void ConnectionStoreReplacesInPlaceAndForgets()
    {
        // Each store gets its own fresh directory, so loading starts from nothing.
        var store = new ConnectionStore(Servers.TempDirectory());
        var first = Servers.Sqlite("/tmp/a.db");
        var second = new DatabaseConnection { Id = "b", Platform = DatabasePlatform.PostgreSql, Host = "db", Port = 5433, User = "me" };
        store.Put(first);
        store.Put(second);
        // Putting first again, now read-only, replaces it where it stood instead of adding a third
        // entry.
        store.Put(first with { ReadOnly = true });

        Assert.Equal([(first.Id, true), ("b", false)], store.Load().Select(c => (c.Id, c.ReadOnly)));
        // ServerName joins host and port: db and 5433 give db:5433.
        Assert.Equal("db:5433", store.Load()[1].ServerName);
        store.Remove(first.Id);
        Assert.Equal(["b"], store.Load().Select(c => c.Id));
        // A file that isn't valid JSON loads as an empty list instead of throwing.
        File.WriteAllText(store.FilePath, "{ not json");
        Assert.Empty(store.Load());
    }
}
