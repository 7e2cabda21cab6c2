/*
 * Tests QueryRunner running and parsing scripts, and SqlCompletion completing names from a live
 * catalog. The running and completion tests use a temp SQLite file; the parse tests need no
 * database.
 */
namespace TordaTia.Plugin.Database.Tests;

/// <summary>Running and parsing a script, and completing names from a live catalog.</summary>
public sealed class QueryTests
{
    [Fact]
    public async Task ErrorIsReportedAtTheLineOfItsStatement()
    {
        var file = await Servers.SqliteFileAsync("CREATE TABLE items (id INTEGER PRIMARY KEY)");
        var driver = DatabaseDrivers.For(DatabasePlatform.Sqlite);
        await using var connection = await driver.OpenAsync(Servers.Sqlite(file), "", null, CancellationToken.None);
        var sink = new Sink();

        var outcome = await QueryRunner.RunAsync(connection, driver, "SELECT 1;\n\nSELECT * FROM nothing_here;\nSELECT 2;", 1, 1, sink, CancellationToken.None);

        Assert.False(outcome.Succeeded);
        var error = Assert.Single(sink.Messages, m => m.IsError);
        Assert.Equal(3, error.Line);
        Assert.Contains("no such table: nothing_here", error.Text);
        // The batch after the failed one isn't run.
        Assert.Single(sink.Results);
    }

    [Fact]
    public void ParseReportsASyntaxErrorWithItsLine()
    {
        var messages = QueryRunner.Parse("SELECT 1;\nCREATE TABLE t (id int,\n  name text,\n);", DatabasePlatform.PostgreSql, 1, 1);

        var message = Assert.Single(messages);
        Assert.True(message.IsError);
        Assert.Equal(4, message.Line);
        Assert.StartsWith("Msg, Line 4\nExpected column name or constraint definition, found: )", message.Text);
        Assert.Empty(QueryRunner.Parse("SELECT 1;\nCREATE TABLE t (id int);\nGRANT SELECT ON t TO someone;", DatabasePlatform.PostgreSql, 1, 1));
    }

    [Fact]
    public void ParseFlagsAMisspeltWordOfAQuery()
    {
        var messages = QueryRunner.Parse("SELECT name\n  FRM customers;\nSELEC name FROM customers;\nUPDATE customers SET name = 'x' WHER id = $1;",
            DatabasePlatform.PostgreSql, 1, 1);

        // FRM starts at column 3 after two spaces, and SELEC at column 1. In the UPDATE, "UPDATE
        // customers SET name = 'x' " takes 32 characters, so WHER starts at column 33.
        Assert.Equal([(2, 3), (3, 1), (4, 33)], messages.Select(m => (m.Line, m.Column)));
        Assert.StartsWith("Msg, Line 2\nExpected a clause or the end of the statement, found: FRM", messages[0].Text);
        Assert.Empty(QueryRunner.Parse("WITH n AS (SELECT count(*) AS c FROM t) SELECT t.a::text, \"b\" FROM t JOIN n ON n.c > 0 WHERE t.a IN (1, 2) LIMIT 5 OFFSET 1;\n"
            + "INSERT INTO t (a) VALUES ($1) ON CONFLICT (a) DO NOTHING RETURNING a;\nDELETE FROM t WHERE a IS NOT NULL -- done", DatabasePlatform.PostgreSql, 1, 1));
    }

    [Fact]
    public async Task CompletionOffersTheTablesAndColumnsOfALiveCatalog()
    {
        var file = await Servers.SqliteFileAsync("CREATE TABLE orders (id INTEGER PRIMARY KEY, total REAL); CREATE TABLE customers (id INTEGER)");
        var catalog = new LiveCatalogs().For(Servers.Sqlite(file), "", "main");

        // Offset 16 is the end of "SELECT * FROM or". The results still include customers, even
        // though it doesn't start with "or".
        var tables = await SqlCompletion.CompleteAsync("SELECT * FROM or", 16, DatabasePlatform.Sqlite, catalog, CancellationToken.None);
        // Offset 9 is just after "o.". The alias o is resolved to orders from the FROM clause that
        // follows the cursor.
        var columns = await SqlCompletion.CompleteAsync("SELECT o. FROM orders o", 9, DatabasePlatform.Sqlite, catalog, CancellationToken.None);

        Assert.Contains(tables, i => i.Label == "orders");
        Assert.Contains(tables, i => i.Label == "customers");
        Assert.Equal(["id", "total"], columns.Select(i => i.Label).Order());
    }
}
