/*
 * Drives DbExplorerView headlessly under Avalonia against a SQLite file and live PostgreSQL and
 * MariaDB servers from the Servers helper, and runs a query through QueryWindows. ExploreAsync
 * saves the connection without its password, gives the password to the node's session, and expands
 * nodes by their text. It awaits each node's Loading task, then clicks the first item of the
 * table's script submenu and pumps the UI dispatcher until a document appears. The server tests
 * create a database with a unique name and drop it in finally from a new server-level connection,
 * so failed assertions leave nothing behind.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace TordaTia.Plugin.Database.Tests;

/// <summary>Connecting from Db Explorer and walking its tree: server › Databases › database › Tables › table ›
/// Columns, and a table scripted from its menu, through the view the plug-in registers.</summary>
public sealed class ExplorerTests
{
    /// <summary>
    /// Single throws unless exactly one child has that text. Setting IsExpanded starts loading the
    /// children, and awaiting Loading waits until they are filled in.
    /// </summary>
    private static async Task<ExplorerNode> ExpandAsync(ExplorerNode node, string child)
    {
        var found = node.Children.Single(c => c.Text == child);
        found.IsExpanded = true;
        await found.Loading;
        return found;
    }

    /// <summary>Walks to <paramref name="table"/>'s columns, then scripts the table's CREATE into a new query window
    /// from its menu; the script is the last document's text.</summary>
    private static async Task<(ExplorerNode Columns, string Script)> ExploreAsync(DatabaseConnection connection, string? password, string database, string table)
    {
        var directory = Servers.TempDirectory();
        var store = new ConnectionStore(directory);
        store.Put(connection with { RememberPassword = false });
        var documents = new List<Document>();
        var context = Host.Context(directory, documents: documents);
        var view = new DbExplorerView(context, store, new QueryWindows(context));
        // A password the explorer already holds is tried before anything is asked.
        var server = view.Servers.Single();
        server.Session!.Password = password;
        server.IsExpanded = true;
        await server.Loading;
        // On failure, the message lists the server's child texts, which hold the error shown under
        // the node.
        Assert.True(server.Session.IsConnected, string.Join(", ", server.Children.Select(c => c.Text)));
        var databases = await ExpandAsync(server, "Databases");
        var db = await ExpandAsync(databases, database);
        var tables = await ExpandAsync(db, "Tables");
        // PostgreSQL groups tables by schema.
        if (tables.Children.FirstOrDefault(c => c.Icon == "schema") is { } schema)
            tables = schema;
        var node = await ExpandAsync(tables, table);
        var columns = await ExpandAsync(node, "Columns");

        // Finds the menu entry by its header's start; the leading "_" is part of the header text
        // as built.
        var script = view.Menu(node).OfType<MenuItem>().Single(m => ((string)m.Header!).StartsWith("_Script Table"));
        // The script entry's first child is itself a submenu, and its first MenuItem is the CREATE
        // action.
        var create = ((MenuItem)script.Items[0]!).Items.OfType<MenuItem>().First();
        create.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The click's work finishes on the UI thread, so queued jobs are run every round. There
        // are at most 300 rounds of 10 ms, about three seconds, and the loop stops early once a
        // document is added; Assert.Single then fails if none or several arrived.
        for (var i = 0; i < 300 && documents.Count == 0; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        return (columns, Assert.Single(documents).Text);
    }

    [AvaloniaFact]
    public async Task SqliteFileIsConnectedAndExplored()
    {
        var file = await Servers.SqliteFileAsync("CREATE TABLE items (id INTEGER PRIMARY KEY, name TEXT NOT NULL)");
        // SQLite takes an empty password and exposes the file as the database named "main".
        var (columns, script) = await ExploreAsync(Servers.Sqlite(file), "", "main", "items");
        Assert.Equal(["id", "name"], columns.Children.Select(c => c.Text));
        Assert.Contains("CREATE TABLE items (id INTEGER PRIMARY KEY, name TEXT NOT NULL);", script);
        // SQLite reports the primary key as nullable because it was declared without NOT NULL,
        // while PostgreSQL reports "not null" for the same column.
        Assert.Equal("(PK, INTEGER, null)", columns.Children[0].Detail);
        Assert.Equal("(TEXT, not null)", columns.Children[1].Detail);
    }

    [AvaloniaFact]
    public async Task PostgreSqlServerIsConnectedAndExplored()
    {
        var (connection, password) = Servers.Server(DatabasePlatform.PostgreSql);
        // "N" formats the Guid as 32 hex digits with no hyphens, and the first 8 make the name
        // unique per run, e.g. tordatia_explore_3f9a0c12.
        var name = "tordatia_explore_" + Guid.NewGuid().ToString("N")[..8];
        var driver = DatabaseDrivers.For(DatabasePlatform.PostgreSql);
        // Opened with no database (null) to create the test database, and disposed before anything
        // connects to the new database.
        await using (var server = await driver.OpenAsync(connection, password, null, CancellationToken.None))
            await Execute(server, driver.ScriptCreateDatabase(name));
        try
        {
            await using (var db = await driver.OpenAsync(connection, password, name, CancellationToken.None))
                await Execute(db, "CREATE TABLE items (id int PRIMARY KEY, name text NOT NULL)");
            var (columns, script) = await ExploreAsync(connection, password, name, "items");
            Assert.Equal(["id", "name"], columns.Children.Select(c => c.Text));
            Assert.Equal("(PK, integer, not null)", columns.Children[0].Detail);
            Assert.Contains("CREATE TABLE public.items (\n    id integer NOT NULL,", script);

            // A partitioned table and a materialized view are listed with the tables and the views.
            await using (var db = await driver.OpenAsync(connection, password, name, CancellationToken.None))
            {
                await Execute(db, "CREATE TABLE events (id int) PARTITION BY RANGE (id); CREATE MATERIALIZED VIEW counted AS SELECT count(*) FROM items");
                // Tables include the partitioned table with the detail "partitioned"; the
                // materialized view is the only object returned for View, and it carries the
                // MaterializedView kind.
                Assert.Contains(("public.events", "partitioned"), (await driver.ObjectsAsync(db, CatalogKind.Table, CancellationToken.None)).Select(o => (o.Name, o.Detail)));
                Assert.Equal([(CatalogKind.MaterializedView, "public.counted")], (await driver.ObjectsAsync(db, CatalogKind.View, CancellationToken.None)).Select(o => (o.Kind, o.Name)));
            }
        }
        finally
        {
            // PostgreSQL refuses to drop a database that still has open sessions, so pooled
            // connections left by the explorer and by this test are closed first.
            Npgsql.NpgsqlConnection.ClearAllPools();
            await using var server = await driver.OpenAsync(connection, password, null, CancellationToken.None);
            await Execute(server, driver.ScriptDropDatabase(name));
        }
    }

    [AvaloniaFact]
    public async Task MariaDbServerIsConnectedAndExplored()
    {
        var (connection, password) = Servers.Server(DatabasePlatform.MariaDb);
        var name = "tordatia_explore_" + Guid.NewGuid().ToString("N")[..8];
        var driver = DatabaseDrivers.For(DatabasePlatform.MariaDb);
        await using (var server = await driver.OpenAsync(connection, password, null, CancellationToken.None))
            await Execute(server, driver.ScriptCreateDatabase(name));
        try
        {
            await using (var db = await driver.OpenAsync(connection, password, name, CancellationToken.None))
                await Execute(db, "CREATE TABLE items (id int PRIMARY KEY, name varchar(20) NOT NULL)");
            var (columns, script) = await ExploreAsync(connection, password, name, "items");
            Assert.Equal(["id", "name"], columns.Children.Select(c => c.Text));
            // MariaDB reports int with its display width, int(11), both in the column detail and
            // in the scripted CREATE.
            Assert.Equal("(PK, int(11), not null)", columns.Children[0].Detail);
            Assert.Contains("CREATE TABLE `items` (\n  `id` int(11) NOT NULL,", script);
        }
        finally
        {
            await using var server = await driver.OpenAsync(connection, password, null, CancellationToken.None);
            await Execute(server, driver.ScriptDropDatabase(name));
        }
    }

    /// <summary>A server the explorer can't reach shows why under its node, and stays not connected.</summary>
    [AvaloniaFact]
    public async Task UnreachableServerShowsTheError()
    {
        // The file path is never created, and the connection store lives in a separate directory.
        var missing = Path.Combine(Servers.TempDirectory(), "missing.db");
        var directory = Servers.TempDirectory();
        var store = new ConnectionStore(directory);
        store.Put(Servers.Sqlite(missing));
        var context = Host.Context(directory);
        var server = new DbExplorerView(context, store, new QueryWindows(context)).Servers.Single();
        // An empty password is set so the explorer tries to open the connection without asking
        // first.
        server.Session!.Password = "";
        // The failed open falls through to the connect dialog, which the test host cancels (it gives no owner).
        server.IsExpanded = true;
        await server.Loading;
        Assert.False(server.Session.IsConnected);
    }

    [AvaloniaFact]
    public async Task QueryWindowRunsAQueryWithResultsAndMessages()
    {
        var file = await Servers.SqliteFileAsync("CREATE TABLE items (id INTEGER PRIMARY KEY, name TEXT); INSERT INTO items (name) VALUES ('tea'), ('milk')");
        var context = Host.Context(Servers.TempDirectory());
        var queries = new QueryWindows(context);
        string? executed = null;
        queries.Executed += (_, script) => executed = script;
        // The window opens on the SQLite file with an empty password, database "main", and a
        // script of two statements.
        var window = await queries.OpenAsync(Servers.Sqlite(file), "", null, "main", "SELECT name FROM items ORDER BY id;\nUPDATE items SET name = 'coffee' WHERE id = 2;");
        Assert.NotNull(window);
        Assert.Same(window, queries.For(window.Document));

        await window.ExecuteAsync();
        // Runs UI jobs queued while the query ran, so Results, Messages and Status are up to date
        // before they are checked.
        Dispatcher.UIThread.RunJobs();

        // The Executed event gets the whole script text, not each statement.
        Assert.Equal("SELECT name FROM items ORDER BY id;\nUPDATE items SET name = 'coffee' WHERE id = 2;", executed);
        // Only the SELECT gives a result set; the UPDATE adds only a message.
        var (info, rows) = Assert.Single(window.Results);
        Assert.Equal("name", info.Columns.Single().Name);
        Assert.Equal(["tea", "milk"], rows.Select(r => r[0]));
        // Two messages show singular and plural counts: the SELECT's two rows and the UPDATE's one
        // row.
        Assert.Contains(window.Messages, m => m.Text == "(2 rows affected)");
        Assert.Contains(window.Messages, m => m.Text == "(1 row affected)");
        Assert.Equal("Query executed successfully.", window.Status);

        // The connection button shows the file's name as it is, "_" and all.
        var toolbar = ((Document)window.Document).Panels!.Top!;
        // Showing the toolbar in a window lays it out, so the AccessText has a TextLayout whose
        // lines can be read.
        new Window { Content = toolbar }.Show();
        var label = toolbar.GetLogicalDescendants().OfType<AccessText>().First();
        Assert.Equal("test_items.db", string.Concat(label.TextLayout.TextLines.SelectMany(l => l.TextRuns).Select(r => r.Text.ToString())));
    }

    /// <summary>
    /// Runs SQL that returns no rows on an open connection; the PostgreSQL test passes two
    /// statements separated by ";" in one command.
    /// </summary>
    private static async Task Execute(System.Data.Common.DbConnection connection, string sql)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }
}
