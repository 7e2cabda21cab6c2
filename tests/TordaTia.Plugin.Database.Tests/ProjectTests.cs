/*
 * Tests database projects being built, compared with a database, published to one and filled from
 * one. Servers.Project writes a temp .sqlproj with the given scripts. SQLite tests use temp files.
 * The PostgreSQL and MariaDB tests are skipped unless their environment variable is set; they work
 * in a database with a random name and drop it in a finally block. Publishing always takes two
 * steps: PlanAsync compares the project with the target, then PublishAsync applies the plan.
 */
using TordaTia.Tests;

namespace TordaTia.Plugin.Database.Tests;

/// <summary>A database project built, compared with a database, published to one and filled from one.</summary>
public sealed class ProjectTests
{
    /// <summary>
    /// Orders references customers, so a project that holds orders needs this script too if its
    /// build is to resolve the reference.
    /// </summary>
    private const string Customers = "CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT NOT NULL);";
    private const string Orders = "CREATE TABLE orders (id INTEGER PRIMARY KEY, customer INTEGER REFERENCES customers (id), total REAL);";

    [Fact]
    public void BuildChecksTheProjectAndWritesItsModel()
    {
        // Three scripts define two tables and a view over both, hence the "3 script(s), 3
        // object(s)" summary.
        var project = Servers.Project(DatabasePlatform.Sqlite, ("Tables/customers.sql", Customers), ("Tables/orders.sql", Orders),
            ("Views/big.sql", "CREATE VIEW big AS SELECT o.id FROM orders o JOIN customers c ON c.id = o.customer WHERE o.total > 100;"));
        var output = new RecordingPane();

        // BuildModel returns 0 when there are no errors and writes the model to the path that
        // SchemaModel.PathFor gives for the configuration.
        Assert.Equal(0, DatabaseBuildProvider.BuildModel(project, "Debug", output));
        var model = File.ReadAllText(SchemaModel.PathFor(project, "Debug"));
        Assert.Contains("\"orders\"", model);
        Assert.Contains("3 script(s), 3 object(s): 0 error(s), 0 warning(s).", output.Text);
    }

    [Fact]
    public void BuildReportsWhatTheProjectDoesNotDefine()
    {
        // orders.sql references customers, which this project doesn't define, and the index names
        // a column, amount, that orders lacks. These are two errors, so BuildModel returns 1.
        var project = Servers.Project(DatabasePlatform.Sqlite, ("orders.sql", Orders),
            ("index.sql", "CREATE INDEX by_total ON orders (amount);"));
        var output = new RecordingPane();

        Assert.Equal(1, DatabaseBuildProvider.BuildModel(project, "Debug", output));
        Assert.Contains("error MDB020", output.Text);
        Assert.Contains("error MDB021", output.Text);
        Assert.Contains("amount isn't a column of orders", output.Text);
    }

    [Fact]
    public async Task CompareFindsWhatTheDatabaseLacks()
    {
        // The database already matches the project's customers, lacks orders, and has an extra
        // table, old.
        var file = await Servers.SqliteFileAsync(Customers + " CREATE TABLE old (x INTEGER);");
        var project = Servers.Project(DatabasePlatform.Sqlite, ("customers.sql", Customers), ("orders.sql", Orders));

        // SQLite names its primary database "main", and the password is empty.
        var plan = await DatabaseDeployer.PlanAsync(project, new DeploymentTarget(Servers.Sqlite(file), "", "main"), new PublishOptions(), new RecordingPane(), CancellationToken.None);

        Assert.NotNull(plan);
        // The file exists already, so the plan doesn't create a database.
        Assert.False(plan.CreateDatabase);
        // Identical tables produce no difference, so only orders (to add) and old (to delete) are
        // listed.
        Assert.Equal([(ChangeAction.Add, "orders"), (ChangeAction.Delete, "old")],
            plan.Comparison.Differences.Select(d => (d.Action, d.Name)));
        // What is only in the database is listed, and left alone unless asked.
        Assert.False(plan.Comparison.Differences[1].Included);
    }

    [Fact]
    public async Task PublishCreatesTheSqliteFileAndItsTables()
    {
        // The file doesn't exist yet, which is why the plan has CreateDatabase set.
        var file = Path.Combine(Servers.TempDirectory(), "shop.db");
        var project = Servers.Project(DatabasePlatform.Sqlite, ("customers.sql", Customers), ("orders.sql", Orders),
            ("Script.PostDeployment.sql", "INSERT INTO customers (name) VALUES ('first');"));
        // The PostDeploy item is added by editing the XML text. The project is then read again,
        // because the object already held doesn't see the edit.
        File.WriteAllText(project.Path, File.ReadAllText(project.Path).Replace("</Project>",
            "  <ItemGroup><PostDeploy Include=\"Script.PostDeployment.sql\" /></ItemGroup>\n</Project>"));
        project = SqlProject.Read(project.Path);
        var output = new RecordingPane();

        var plan = await DatabaseDeployer.PlanAsync(project, new DeploymentTarget(Servers.Sqlite(file), "", "main"), new PublishOptions(), output, CancellationToken.None);
        Assert.NotNull(plan);
        Assert.True(plan.CreateDatabase);
        // The pane's text is the assertion message, so a failure shows the publish log.
        Assert.True(await DatabaseDeployer.PublishAsync(plan, output, CancellationToken.None), output.Text);

        var driver = DatabaseDrivers.For(DatabasePlatform.Sqlite);
        await using var connection = await driver.OpenAsync(Servers.Sqlite(file), "", null, CancellationToken.None);
        var schema = await driver.ReadSchemaAsync(connection, CancellationToken.None);
        Assert.Equal(["customers", "orders"], schema.Tables.Select(t => t.Name));
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM customers";
        // The row "first" shows that the post-deployment script ran after the tables were created.
        Assert.Equal("first", await command.ExecuteScalarAsync());
    }

    [Fact]
    public async Task PublishStopsWhenAChangeWouldLoseRows()
    {
        // The existing table has an extra column, phone, and one row. Matching it to the project
        // means losing that column, and with it data.
        var file = await Servers.SqliteFileAsync("CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT NOT NULL, phone TEXT); INSERT INTO customers (name) VALUES ('kept');");
        var project = Servers.Project(DatabasePlatform.Sqlite, ("customers.sql", Customers));
        var output = new RecordingPane();

        var plan = await DatabaseDeployer.PlanAsync(project, new DeploymentTarget(Servers.Sqlite(file), "", "main"), new PublishOptions(), output, CancellationToken.None);

        // PublishAsync returns false and logs why.
        Assert.False(await DatabaseDeployer.PublishAsync(plan!, output, CancellationToken.None));
        Assert.Contains("Rows were detected in customers", output.Text);
        var driver = DatabaseDrivers.For(DatabasePlatform.Sqlite);
        await using var connection = await driver.OpenAsync(Servers.Sqlite(file), "", null, CancellationToken.None);
        // All three columns (id, name, phone) remain, so nothing was applied.
        Assert.Equal(3, (await driver.ReadSchemaAsync(connection, CancellationToken.None)).Tables.Single().Columns.Count);
    }

    [Theory]
    [InlineData("PostgreSql")]
    [InlineData("MariaDb")]
    public async Task PublishCreatesTheServersDatabaseAndItsTables(string platformName)
    {
        var platform = Enum.Parse<DatabasePlatform>(platformName);
        var (connection, password) = Servers.Server(platform);
        // Eight hex digits of a new GUID keep parallel or repeated runs from sharing a database.
        // The finally block drops this same name.
        var name = "tordatia_publish_" + Guid.NewGuid().ToString("N")[..8];
        var project = Servers.Project(platform,
            ("customers.sql", "CREATE TABLE customers (id int PRIMARY KEY, name varchar(40) NOT NULL);"),
            ("orders.sql", "CREATE TABLE orders (id int PRIMARY KEY, customer int REFERENCES customers (id), total decimal(10,2));"),
            ("big.sql", "CREATE VIEW big_orders AS SELECT id, total FROM orders WHERE total > 100;"));
        var output = new RecordingPane();
        var driver = DatabaseDrivers.For(platform);
        var target = new DeploymentTarget(connection, password, name);
        try
        {
            var plan = await DatabaseDeployer.PlanAsync(project, target, new PublishOptions(), output, CancellationToken.None);
            // Assert.True with the pane's text is used instead of NotNull, so a failed plan shows
            // its log.
            Assert.True(plan is not null, output.Text);
            Assert.True(await DatabaseDeployer.PublishAsync(plan, output, CancellationToken.None), output.Text);

            // Published again, the database is the project: nothing left to do.
            var again = await DatabaseDeployer.PlanAsync(project, target, new PublishOptions(), output, CancellationToken.None);
            Assert.True(again!.Comparison.IsEmpty, string.Join("\n", again.Comparison.Statements()));
            await using var database = await driver.OpenAsync(connection, password, name, CancellationToken.None);
            var schema = await driver.ReadSchemaAsync(database, CancellationToken.None);
            // The table names are sorted before comparing, so the check doesn't depend on the
            // order the schema reader returns.
            Assert.Equal(["customers", "orders"], schema.Tables.Select(t => t.Name).Order());
            Assert.Equal("big_orders", schema.Views.Single().Name);

            // A project without the two related tables drops both; the parent is listed first.
            var other = Servers.Project(platform, ("items.sql", "CREATE TABLE items (id int PRIMARY KEY);"));
            // With DropObjectsNotInSource, customers, orders and big_orders all go. The publish
            // must succeed even though orders holds a foreign key to customers.
            var dropping = await DatabaseDeployer.PlanAsync(other, target, new PublishOptions { DropObjectsNotInSource = true }, output, CancellationToken.None);
            Assert.True(await DatabaseDeployer.PublishAsync(dropping!, output, CancellationToken.None), output.Text);
        }
        finally
        {
            // Pooled connections may still be open on the test database, and PostgreSQL refuses to
            // drop a database with open sessions. Both providers' pools are cleared because this
            // theory runs for both.
            Npgsql.NpgsqlConnection.ClearAllPools();
            MySqlConnector.MySqlConnection.ClearAllPools();
            // A null database name connects to the server without selecting the test database,
            // which is about to be dropped.
            await using var server = await driver.OpenAsync(connection, password, null, CancellationToken.None);
            await using var drop = server.CreateCommand();
            drop.CommandText = driver.ScriptDropDatabase(name);
            await drop.ExecuteNonQueryAsync();
        }
    }

    [Fact]
    public async Task PublishTurnsAColumnWithASequenceDefaultIntoAnIdentity()
    {
        var (connection, password) = Servers.Server(DatabasePlatform.PostgreSql);
        var name = "tordatia_identity_" + Guid.NewGuid().ToString("N")[..8];
        var driver = DatabaseDrivers.For(DatabasePlatform.PostgreSql);
        var project = Servers.Project(DatabasePlatform.PostgreSql, ("items.sql", "CREATE TABLE items (id int GENERATED ALWAYS AS IDENTITY, name text);"));
        var output = new RecordingPane();
        var target = new DeploymentTarget(connection, password, name);
        // The test creates the database itself because the old table must exist before planning.
        // The plan then finds an existing database rather than creating one.
        await using (var server = await driver.OpenAsync(connection, password, null, CancellationToken.None))
        await using (var create = server.CreateCommand())
        {
            create.CommandText = driver.ScriptCreateDatabase(name);
            await create.ExecuteNonQueryAsync();
        }
        try
        {
            await using (var database = await driver.OpenAsync(connection, password, name, CancellationToken.None))
            await using (var old = database.CreateCommand())
            {
                // The old shape: id takes its default from a separate sequence. The project
                // declares id as an identity column instead.
                old.CommandText = "CREATE SEQUENCE item_ids; CREATE TABLE items (id int DEFAULT nextval('item_ids'), name text);";
                await old.ExecuteNonQueryAsync();
            }
            // The same options serve both plans, so the second one compares on the same terms as
            // the first.
            var options = new PublishOptions { DropObjectsNotInSource = true };

            var plan = await DatabaseDeployer.PlanAsync(project, target, options, output, CancellationToken.None);
            Assert.True(plan is not null, output.Text);
            Assert.True(await DatabaseDeployer.PublishAsync(plan, output, CancellationToken.None), output.Text);

            var again = await DatabaseDeployer.PlanAsync(project, target, options, output, CancellationToken.None);
            Assert.True(again!.Comparison.IsEmpty, string.Join("\n", again.Comparison.Statements()));
        }
        finally
        {
            Npgsql.NpgsqlConnection.ClearAllPools();
            await using var server = await driver.OpenAsync(connection, password, null, CancellationToken.None);
            await using var drop = server.CreateCommand();
            drop.CommandText = driver.ScriptDropDatabase(name);
            await drop.ExecuteNonQueryAsync();
        }
    }

    [Fact]
    public async Task ImportWritesAFilePerObjectIntoTheProject()
    {
        // The database has both tables, an index on orders and a view, while the project already
        // defines customers.
        var file = await Servers.SqliteFileAsync(Customers + Orders + " CREATE INDEX by_total ON orders (total); CREATE VIEW big AS SELECT id FROM orders WHERE total > 100;");
        var project = Servers.Project(DatabasePlatform.Sqlite, ("customers.sql", Customers));
        var output = new RecordingPane();

        // With FolderStructure.ObjectType, files go into folders named by object kind. The index
        // is written into orders.sql rather than a file of its own, and customers is skipped and
        // reported as "customers (Tables)".
        var result = await DatabaseImporter.ImportAsync(project, new DeploymentTarget(Servers.Sqlite(file), "", "main"), FolderStructure.ObjectType, output, CancellationToken.None);

        Assert.True(result.Completed);
        Assert.Equal([Path.Combine("Tables", "orders.sql"), Path.Combine("Views", "big.sql")],
            result.Written.Select(p => Path.GetRelativePath(project.Directory, p)));
        Assert.Equal(["customers (Tables)"], result.Skipped);
        Assert.Contains("CREATE INDEX by_total ON orders (total);", File.ReadAllText(result.Written[0]));
        // What was imported builds.
        Assert.Equal(0, DatabaseBuildProvider.BuildModel(SqlProject.Read(project.Path), "Debug", output));
    }
}
