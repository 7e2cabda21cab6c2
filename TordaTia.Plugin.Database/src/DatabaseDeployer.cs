using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.Data.Sqlite;

using TordaTia.Sdk;

namespace TordaTia.Plugin.Database;

/// Deployment: the database gets to where the project says it should be.
/// The project's scripts are loaded into a scratch database – on the server, or in a
/// scratch file when the target is a SQLite file – and its schema is compared with the
/// target's. Pre- and post-deployment scripts have their ``:r`` includes expanded.
internal static class DatabaseDeployer
{
  // The error code reported for a project statement the scratch database rejected.
  private const string LoadError = "MDB040";

  // ``:r path`` lines – SSDT's include syntax for deployment scripts.
  private static readonly Regex Include = new(
    @"^[ \t]*:r[ \t]+(?:""(?<path>[^""]+)""|(?<path>\S+))[ \t]*\r?$",
    RegexOptions.IgnoreCase | RegexOptions.Multiline);

  // The project as loaded into scratch, and the schemas a fresh database starts with.
  private sealed record ScratchSchema(DatabaseSchema Schema, IReadOnlyList<string> Defaults);

  /// The driver used to publish this project to this target, or null when it won't work –
  /// with the reason in error.
  public static IDatabaseDriver? DriverFor(SqlProject project, DatabaseConnection target, out string? error)
  {
    error = null;

    // A project with an unknown platform may go to any target; otherwise the platforms have to
    // match.
    if (project.Platform != DatabasePlatform.Iso && project.Platform != target.Platform)
    {
      error = $"{project.Name} is a {project.PlatformName} project; it can't be published to a {DatabasePlatforms.Get(target.Platform).DisplayName} server.";
      return null;
    }

    var driver = DatabaseDrivers.For(target.Platform);

    if (driver is null)
    {
      error = "Publishing to " + DatabasePlatforms.Get(target.Platform).DisplayName + " isn't supported yet.";
      return null;
    }

    if (target is { Platform: DatabasePlatform.Sqlite, ReadOnly: true })
    {
      error = target.ServerName + " is opened read-only, so nothing can be published to it: connect to it without Open read-only.";
      return null;
    }

    return driver;
  }

  /// Builds the project, loads it into a scratch database and compares it with the target.
  /// Nothing on the target is changed.
  public static async Task<DeploymentPlan?> PlanAsync(
    SqlProject project, DeploymentTarget target, PublishOptions? options,
    IOutputPane output, CancellationToken cancellationToken)
  {
    // Every null return from DriverFor sets the error, so blocked is set here.
    var driver = DriverFor(project, target.Connection, out var blocked);

    if (driver is null)
    {
      output.WriteLine(blocked!);
      return null;
    }

    // Building first tells the user about unresolved references and parse problems before
    // anything else – and if it fails, the scratch database would too.
    output.WriteLine("Building " + project.Name + "…");

    // Any result but 0 counts as a failed build.
    if (DatabaseBuildProvider.BuildModel(project, null, output) != 0)
    {
      output.WriteLine("The project has errors: fix them (see the Error List) and try again.");
      return null;
    }

    // The deployment scripts are read here so a missing or misspelled file is reported
    // before anything is loaded.
    string? preDeployment, postDeployment;

    try
    {
      preDeployment = ReadDeploymentScripts(project.PreDeploy);
      postDeployment = ReadDeploymentScripts(project.PostDeploy);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      output.WriteLine("error MDB040: A deployment script couldn't be read: " + exception.Message);
      return null;
    }

    // A SQLite target is a file, not a server – the file being missing is no problem at all,
    // and the scratch database is a file too instead of a database on a server.
    var sqlite = target.Connection.Platform == DatabasePlatform.Sqlite;

    // No server connection for SQLite; server is only dereferenced on the non-SQLite paths.
    DbConnection? server = sqlite
      ? null
      : await driver.OpenAsync(target.Connection, target.Password, null, cancellationToken);

    try
    {
      // Database names are compared in the driver's canonical form, not as typed.
      var exists = sqlite
        ? File.Exists(target.Connection.Host)
        : (await driver.DatabasesAsync(server!, cancellationToken))
            .Contains(driver.CanonicalDatabaseName(target.Database));

      // The project loaded into scratch – a scratch file, or a scratch database on the server.
      var source = sqlite
        ? await LoadScratchFileAsync(project, driver, target, output, cancellationToken)
        : await LoadScratchAsync(project, driver, server!, target, output, cancellationToken);

      if (source is null)
      {
        return null;
      }

      DatabaseSchema existing;

      if (exists)
      {
        output.WriteLine($"Reading {target}…");

        var database = await driver.OpenAsync(target.Connection, target.Password, target.Database, cancellationToken);

        try
        {
          existing = await driver.ReadSchemaAsync(database, cancellationToken);
        }
        finally
        {
          if (database is not null)
          {
            await database.DisposeAsync();
          }
        }
      }
      else
      {
        // An empty target: every CREATE the project has in it.
        if (sqlite)
        {
          output.WriteLine(target.Connection.Host + " isn't there yet: it will be created.");

          existing = new DatabaseSchema();
        }
        else
        {
          output.WriteLine(target.Database + " isn't on " + target.Connection.ServerName + " yet: it will be created.");

          existing = new DatabaseSchema();

          // A fresh database still starts with the schemas the server itself provides.
          existing.Schemas.AddRange(source.Defaults);
        }
      }

      var comparison = driver.Compare(source.Schema, existing, options!);

      output.WriteLine(comparison.Differences.Count == 0
        ? "The database is up to date."
        : $"{comparison.Differences.Count} difference(s).");

      // A target that didn't exist is marked so the plan creates it.
      return new DeploymentPlan(project, target, comparison, !exists, preDeployment, postDeployment);
    }
    finally
    {
      if (server is not null)
      {
        await server.DisposeAsync();
      }
    }
  }

  // A scratch file in the temporary folder, for a SQLite target: nothing on any server to
  // create or drop, and cleanup is deleting the file.
  private static async Task<ScratchSchema?> LoadScratchFileAsync(
    SqlProject project,
    IDatabaseDriver driver,
    DeploymentTarget target,
    IOutputPane output,
    CancellationToken cancellationToken)
  {
    // 12 hex digits of a new GUID keep concurrent publishes from sharing a scratch file.
    var file = Path.Combine(
      Path.GetTempPath(),
      "tordatia_scratch_" + Guid.NewGuid().ToString("N")[..12] + ".db");

    output.WriteLine($"Loading the project into a scratch database ({Path.GetFileName(file)})…");

    // A copy of the target connection; the target itself keeps its host and read-only setting.
    var scratch = target.Connection with { Host = file, CreateFile = true, ReadOnly = false };

    try
    {
      // A scratch file needs no password.
      await using var connection = await driver.OpenAsync(scratch, "", null, cancellationToken);

      if (!await RunProjectAsync(project, driver, connection, output, cancellationToken))
      {
        return null;
      }

      var schema = await driver.ReadSchemaAsync(connection, cancellationToken);
      // A scratch file has no server-provided schemas to carry over.
      return new ScratchSchema(schema, []);
    }
    finally
    {
      // Every pooled connection to the file goes, or the scratch wouldn't be deletable.
      SqliteConnection.ClearAllPools();

      try
      {
        File.Delete(file);
      }
      catch (IOException)
      {
        // Harmless litter in the temporary folder; the system's own cleanup gets it.
      }
    }
  }

  private static async Task<ScratchSchema?> LoadScratchAsync(
    SqlProject project,
    IDatabaseDriver driver,
    DbConnection server,
    DeploymentTarget target,
    IOutputPane output,
    CancellationToken cancellationToken)
  {
    var scratch = "tordatia_scratch_" + Guid.NewGuid().ToString("N")[..12];

    output.WriteLine($"Loading the project into a scratch database on {target.Connection.ServerName} ({scratch})…");

    // Created before the try, so a failed create never tries to drop a database that isn't there.
    await ExecuteAsync(server, null, driver.ScriptCreateDatabase(scratch), cancellationToken);

    try
    {
      await using var connection = await driver.OpenAsync(target.Connection, target.Password, scratch, cancellationToken);

      try
      {
        // The schemas a fresh database has whatever the project says.
        var defaults = (await driver.ReadSchemaAsync(connection, cancellationToken)).Schemas.ToList();

        // Settings the driver wants on a scratch database before the project runs.
        if (driver.ScratchSettings is { } settings)
        {
          await using var set = connection.CreateCommand();
          set.CommandText = settings;
          // 0 means no timeout, as for every command here.
          set.CommandTimeout = 0;
          await set.ExecuteNonQueryAsync(cancellationToken);
        }

        if (!await RunProjectAsync(project, driver, connection, output, cancellationToken))
        {
          return null;
        }

        var schema = await driver.ReadSchemaAsync(connection, cancellationToken);

        return new ScratchSchema(schema, defaults);
      }
      finally
      {
        // A pooled connection to the scratch database would keep it from being dropped.
        driver.ClearPool(connection);
      }
    }
    finally
    {
      // A failed load is no reason to leave a scratch database behind.
      await ExecuteAsync(server, null, driver.ScriptDropDatabase(scratch), CancellationToken.None);
    }
  }

  private static async Task<bool> RunProjectAsync(
    SqlProject project,
    IDatabaseDriver driver,
    DbConnection scratch,
    IOutputPane output,
    CancellationToken cancellationToken)
  {
    // The whole file text is kept with each statement so an error position can be turned into a
    // line and column in that file.
    var pending = new List<(string File, string Text, SqlStatement Statement)>();

    foreach (var file in project.BuildFiles())
    {
      var text = await File.ReadAllTextAsync(file, cancellationToken);

      foreach (var statement in SqlLexer.Split(text, SqlLexer.Tokenize(text, project.Platform), project.Platform))
      {
        // Statements that aren't allowed are left out of the scratch load.
        if (SqlStatements.Read(statement).Kind != SqlStatementKind.NotAllowed)
        {
          pending.Add((file, text, statement));
        }
      }
    }

    // Statements run in passes. Whatever fails is tried again on the next pass, after everything
    // that did succeed, so objects that depend on objects later in the build order still load. For
    // example, 10 statements with 3 failing leaves 3 for a second pass.
    while (pending.Count > 0)
    {
      var failed = new List<(string File, string Text, SqlStatement Statement, Exception Exception)>();

      foreach (var item in pending)
      {
        try
        {
          await ExecuteAsync(scratch, null, item.Statement.Text, cancellationToken);
        }
        catch (DbException exception)
        {
          // Only database errors are retried. Anything else ends the load at once.
          failed.Add((item.File, item.Text, item.Statement, exception));
        }
      }

      if (failed.Count is 0)
      {
        return true;
      }

      // A pass where nothing succeeds ends the loop. Every pass either shrinks pending or returns,
      // so the loop always ends. Only this final round of failures is reported.
      if (failed.Count == pending.Count)
      {
        foreach (var (file, text, statement, exception) in failed)
        {
          var error = driver.Describe(exception);
          // Without a position from the driver, the error is placed at offset 0 of the statement,
          // counting lines and columns from 1.
          var (line, column) = QueryRunner.Locate(text, statement, error?.Position ?? 0, 1, 1);
          output.WriteLine($"{file}({line},{column}): error {LoadError}: {error?.Message ?? exception.Message}");
        }

        output.WriteLine($"The server couldn't create {failed.Count} of the project's objects; nothing was published.");

        return false;
      }

      // Leftovers go around the loop again once what they might depend on is in.
      pending = failed.Select(f => (f.File, f.Text, f.Statement)).ToList();
    }

    // Reached only when the project has no allowed statements at all; an empty project loads as an
    // empty scratch schema.
    return true;
  }

  /// The deployment scripts, in the order the project lists them, with their ``:r``
  /// includes expanded.
  internal static string? ReadDeploymentScripts(IReadOnlyList<string> paths)
  {
    // No scripts is null rather than an empty string, so the plan can tell there is nothing to
    // run.
    if (paths.Count == 0)
    {
      return null;
    }

    var script = new StringBuilder();

    foreach (var path in paths)
    {
      // A blank line keeps consecutive scripts apart; the final Trim drops the surplus.
      script.AppendLine(ReadWithIncludes(path, [])).AppendLine();
    }

    return script.ToString().Trim();
  }

  // Recursive with a chain of the files being included, so a script that ``:r``s
  // itself says so instead of taking the build down.
  private static string ReadWithIncludes(string path, HashSet<string> including)
  {
    var full = Path.GetFullPath(path);

    // A file already in the chain means a cycle, which would otherwise recurse without end.
    if (!including.Add(full))
    {
      throw new IOException(path + " includes itself (:r).");
    }

    var text = File.ReadAllText(full);

    var expanded = Include.Replace(text, match =>
      ReadWithIncludes(Path.Combine(Path.GetDirectoryName(full)!, match.Groups["path"].Value), including).TrimEnd());

    // Only the chain being included is tracked, not every file read. The same file included twice
    // from different places is fine; only a cycle is an error.
    including.Remove(full);

    return expanded;
  }

  /// Runs a plan against its target: creates the database when the plan says so, stops when a
  /// pre-check finds rows, then runs the pre-deployment script, the planned statements and the
  /// post-deployment script – in one transaction where the platform can roll schema changes back.
  public static async Task<bool> PublishAsync(DeploymentPlan plan, IOutputPane output, CancellationToken cancellationToken)
  {
    var target = plan.Target;
    var driver = DriverFor(plan.Project, target.Connection, out var blocked);

    if (driver is null)
    {
      output.WriteLine(blocked!);
      return false;
    }

    var platform = target.Connection.Platform;
    var connection = target.Connection;

    if (plan.CreateDatabase)
    {
      if (platform == DatabasePlatform.Sqlite)
      {
        // The file is the database: opening it with CreateFile makes it.
        connection = connection with { CreateFile = true };
      }
      else
      {
        output.WriteLine($"Creating {target.Database} on {connection.ServerName}…");

        await using var server = await driver.OpenAsync(connection, target.Password, null, cancellationToken);
        await ExecuteAsync(server, null, driver.ScriptCreateDatabase(target.Database), cancellationToken);
      }
    }

    output.WriteLine($"Updating {target}…");

    await using var database = await driver.OpenAsync(connection, target.Password, target.Database, cancellationToken);
    await using var transaction = driver.TransactionalSchemaChanges
      ? await database.BeginTransactionAsync(cancellationToken)
      : null;

    var statements = plan.Comparison.PlannedStatements();

    // Pre-checks run first, before anything they look at has changed.
    foreach (var check in statements.Where(s => s.StopMessage is not null))
    {
      if (await ReturnsRowsAsync(database, transaction, check.Sql, cancellationToken))
      {
        output.WriteLine("error: " + check.StopMessage);
        return false;
      }
    }

    foreach (var sql in Split(plan.PreDeployment, platform))
    {
      await ExecuteAsync(database, transaction, sql, cancellationToken);
    }

    foreach (var statement in statements.Where(s => s.StopMessage is null))
    {
      await ExecuteAsync(database, transaction, statement.Sql, cancellationToken);
    }

    foreach (var sql in Split(plan.PostDeployment, platform))
    {
      await ExecuteAsync(database, transaction, sql, cancellationToken);
    }

    if (transaction is not null)
    {
      await transaction.CommitAsync(cancellationToken);
    }

    output.WriteLine($"Update complete: {target} is up to date with {plan.Project.Name}.");

    return true;
  }

  private static IEnumerable<string> Split(string? script, DatabasePlatform platform) =>
    string.IsNullOrWhiteSpace(script)
      ? []
      : SqlLexer.Split(script, SqlLexer.Tokenize(script, platform), platform).Select(s => s.Text);

  private static async Task ExecuteAsync(
    DbConnection connection,
    DbTransaction? transaction,
    string sql,
    CancellationToken cancellationToken)
  {
    await using var command = connection.CreateCommand();
    command.CommandText = sql;
    command.Transaction = transaction;
    command.CommandTimeout = 0;                // long publishes aren't the server's to decide

    await command.ExecuteNonQueryAsync(cancellationToken);
  }

  private static async Task<bool> ReturnsRowsAsync(
    DbConnection connection,
    DbTransaction? transaction,
    string sql,
    CancellationToken cancellationToken)
  {
    await using var command = connection.CreateCommand();
    command.CommandText = sql;
    command.Transaction = transaction;
    command.CommandTimeout = 0;

    await using var reader = await command.ExecuteReaderAsync(cancellationToken);

    return await reader.ReadAsync(cancellationToken);
  }

}
