/*
 * Adds Publish, Schema Compare and Import Database commands to SQL project nodes. Each command
 * first reads the project file, then shows a dialog, and does nothing if either step fails or the
 * dialog is cancelled. Import, planning and publishing run on the thread pool through Task.Run,
 * write progress to one shared output pane and report the outcome in the shell status bar.
 * Publishing happens in two steps: PlanAsync builds a deployment plan, then either PublishAsync
 * applies it or OpenScriptAsync saves it as a script and opens it in a query window. Expected
 * database, I/O, invalid-operation and timeout errors are logged to the pane and turned into null
 * or false; other exceptions propagate.
 */
using System.Data.Common;
using System.Xml;
using Avalonia.Controls;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Database;

/// <summary>Offers publish, schema compare and import commands on SQL project files.</summary>
internal sealed class DatabasePublishing
{
    public const string PaneName = "Database Publish";

    private readonly IPluginContext context;
    private readonly ConnectionStore store;
    private readonly QueryWindows queries;

    public DatabasePublishing(IPluginContext context, ConnectionStore store, QueryWindows queries)
    {
        this.context = context;
        this.store = store;
        this.queries = queries;
    }

    public ConnectionStore Store => store;
    public Func<ConnectResult, Task> Connected => queries.Connected;

    /// <summary>
    /// The pane is looked up by name on every access, so import, planning, publishing and script
    /// messages all land in the same "Database Publish" pane.
    /// </summary>
    private IOutputPane Output => context.Output.GetPane(PaneName);

    public IReadOnlyList<ProjectCommand> CommandsFor(ProjectNode node)
    {
        // Only SQL project nodes whose file still exists on disk get commands; anything else
        // gets an empty list.
        if (node.Kind != ProjectNodeKind.Project || node.Path is not { } path || !SqlProject.IsProjectFile(path) || !File.Exists(path))
            return Array.Empty<ProjectCommand>();
        // Each lambda captures the path checked above. The project is read again when the command
        // runs, so edits made after the menu was built are picked up.
        return
        [
            new ProjectCommand("Publish…", () => PublishAsync(path)),
            new ProjectCommand("Schema Compare…", () => CompareAsync(path)),
            new ProjectCommand("Import Database…", () => ImportAsync(path))
        ];
    }

    private async Task ImportAsync(string projectPath)
    {
        if (Read(projectPath) is not { } project)
            return;
        // A null request means the dialog was cancelled, so no status is set and nothing is
        // written.
        var request = await ImportDialog.ShowAsync(context.Shell.MainWindow, project, store, Connected);
        if (request is null)
            return;
        var output = Output;
        context.Shell.SetStatus($"Importing {project.Name}…");
        ImportResult result;
        try
        {
            // There is no way to cancel the import. If one of the caught exceptions occurs, an
            // empty result with Completed false is substituted, so the status still reports
            // failure.
            result = await Task.Run(() => DatabaseImporter.ImportAsync(project, request.Source,
                request.Structure, output, CancellationToken.None));
        }
        catch (Exception e) when (e is DbException or IOException or InvalidOperationException or TimeoutException)
        {
            output.WriteLine("error DatabaseImporter: " + e.Message);
            result = new ImportResult([], []) { Completed = false };
        }
        context.Shell.SetStatus(result.Completed ? "Import succeeded" : "Import failed");
    }

    private async Task PublishAsync(string projectPath)
    {
        if (Read(projectPath) is not { } project)
            return;
        var request = await PublishDialog.ShowAsync(context.Shell.MainWindow, project, store, Connected);
        if (request is null)
            return;
        // A null plan means the error has already been written to the pane by PlanAsync.
        if (await PlanAsync(project, request.Target, request.Options) is not { } plan)
        {
            context.Shell.SetStatus("Publish failed");
            return;
        }
        // With GenerateScript set, the target is not changed; the plan is only written out as a
        // script for review.
        if (request.GenerateScript)
            await OpenScriptAsync(plan, request.ScriptName);
        else
            context.Shell.SetStatus(await PublishAsync(plan) ? "Publish succeeded" : "Publish failed");
    }

    private async Task CompareAsync(string projectPath)
    {
        if (Read(projectPath) is { } project)
            await SchemaCompareWindow.ShowAsync(context, project, this);
    }

    private SqlProject? Read(string path)
    {
        try
        {
            return SqlProject.Read(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException or InvalidDataException)
        {
            // The message box is not awaited, so the method returns null at once and the calling
            // command stops while the message is still showing.
            _ = context.Shell.ShowMessageAsync("Publish",
                "The project file couldn't be read: " + e.Message, "OK");
            return null;
        }
    }

    public async Task<DeploymentPlan?> PlanAsync(SqlProject project, DeploymentTarget target, PublishOptions options)
    {
        var output = Output;
        // Only planning clears the pane. Publishing only activates it, so the plan log stays above
        // the publish log.
        output.Clear();
        output.Activate();
        output.WriteLine($"------ {project.Name} ({project.PlatformName}) -> {target} ------");
        context.Shell.SetStatus($"Comparing {project.Name} with {target}…");
        try
        {
            return await Task.Run(
                () => DatabaseDeployer.PlanAsync(project, target, options, output, CancellationToken.None));
        }
        catch (Exception e) when (e is DbException or IOException or InvalidOperationException or TimeoutException)
        {
            output.WriteLine("error DatabaseDeployer: " + e.Message);
            return null;
        }
        finally
        {
            // The status is reset on success and on error. Callers set the final "succeeded" or
            // "failed" text after this returns.
            context.Shell.SetStatus("");
        }
    }

    public async Task<bool> PublishAsync(DeploymentPlan plan)
    {
        var output = Output;
        output.Activate();
        context.Shell.SetStatus($"Publishing {plan.Project.Name} to {plan.Target}…");
        try
        {
            return await Task.Run(() => DatabaseDeployer.PublishAsync(plan, output, CancellationToken.None));
        }
        catch (Exception e) when (e is DbException or InvalidOperationException or TimeoutException)
        {
            output.WriteLine("error: " + e.Message);
            return false;
        }
        finally
        {
            context.Shell.SetStatus("");
        }
    }

    /// <summary>Writes the publish script into the project's output folder and opens it for editing; the target database is passed along unless the plan creates it.</summary>
    public async Task OpenScriptAsync(DeploymentPlan plan, string name)
    {
        var driver = DatabaseDeployer.DriverFor(plan.Project,
            plan.Target.Connection, out _);
        // The script always goes under bin/Debug, whatever the build configuration. For example, a
        // project in src/App with the name "App.sql" writes src/App/bin/Debug/App.sql.
        var path = Path.Combine(plan.Project.Directory, "bin", "Debug", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // UTF8Encoding(false) writes the file without a byte-order mark.
        await File.WriteAllTextAsync(path, plan.Script(driver), new System.Text.UTF8Encoding(false));
        Output.WriteLine($"The script was written to {path}.");
        await queries.OpenFileAsync(path, plan.Target.Connection, plan.Target.Password,
            plan.CreateDatabase ? null : plan.Target.Database);
    }
}
