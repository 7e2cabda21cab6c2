namespace TordaTia.Plugin.Database;

/// <summary>Where a Publish goes: a database on the server a connection locates.</summary>
internal sealed record DeploymentTarget(DatabaseConnection Connection, string? Password, string Database)
{
    /// <summary>
    /// For example a SQL Server connection on port 1444 gives "host,1444/Sales".
    /// </summary>
    public override string ToString() => $"{Connection.ServerName}/{Database}";
}

/// <summary>What Publish would do to one database: the difference to apply - possibly none - and, where the database isn't there yet, that it would be created first.</summary>
internal sealed class DeploymentPlan(
    SqlProject project,
    DeploymentTarget target,
    SchemaComparison comparison,
    bool createDatabase,
    string? preDeployment,
    string? postDeployment)
{
    public SqlProject Project { get; } = project;

    public DeploymentTarget Target { get; } = target;

    public SchemaComparison Comparison { get; } = comparison;

    /// <summary>Whether the target's database has to be created first.</summary>
    public bool CreateDatabase { get; } = createDatabase;

    /// <summary>The project's pre-deployment script.</summary>
    public string? PreDeployment { get; } = preDeployment;

    /// <summary>The project's post-deployment script.</summary>
    public string? PostDeployment { get; } = postDeployment;

    /// <summary>The script this deployment runs, in the driver's style - headed, where the database is missing, by a note on creating it first.</summary>
    public string Script(IDatabaseDriver driver)
    {
        // The create note below is only a comment heading the script; the statements themselves
        // are the same either way.
        var script = Comparison.Script(Project.Name, Target.Database, PreDeployment, PostDeployment, driver.ScriptStyle);
        if (!CreateDatabase)
            return script;

        // For SQLite the file is the database, so there is no statement to create it, only the
        // sqlite3 command.
        if (Target.Connection.Platform == DatabasePlatform.Sqlite)
        {
            var fileName = Path.GetFileName(Target.Connection.Host);
            return $"/*\nThe file {Target.Connection.Host} isn't there yet: Publish creates it. To run this script yourself,\nopen a new database there first (sqlite3 {fileName}).\n*/\n\n{script}";
        }

        var create = driver.ScriptCreateDatabase(Target.Database);
        // The driver's create statement is shown with a trailing ";", so ScriptCreateDatabase is
        // expected to return it without one.
        return $"/*\nThe database {Target.Database} isn't on the server yet: Publish creates it. To run this script yourself,\nrun {create}; first and connect to it.\n*/\n\n{script}";
    }
}
