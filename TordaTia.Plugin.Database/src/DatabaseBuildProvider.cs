using System.Text;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Database;

/// <summary>Builds database projects: a SQL Server .sqlproj is built by the .NET SDK into a .dacpac; otherwise, or where <code>BuildsDacpac</code> is off, the project's scripts are checked here.</summary>
internal sealed class DatabaseBuildProvider : IBuildProvider
{
    private static readonly string[] DatabaseExtensions = [".sql", ".sqlproj", ".sln", ".slnx"];

    public string Id => "database";

    public string DisplayName => "Database";

    public bool BuildsDacpac { get; init; } = true;

    /// <summary>
    /// Ranks the provider for this context: startup project 120, a file inside a project folder
    /// 110, a database folder 105 (60 with another kind of file open), otherwise 0.
    /// </summary>
    public int GetAffinity(BuildContext context)
    {
        var file = context.ActiveFile;

        // A database project is its own thing: whatever is open, the
        // startup project decides.
        if (context.StartupProject is { } startup && SqlProject.IsProjectFile(startup))
            return 120;

        if (file is not null && OwningProject(file, context.WorkspaceRoot) is not null)
            return 110;

        // A folder that is itself a database project the plugin can read
        // hosts the provider too; with another kind of file open, less so.
        if (context.WorkspaceRoot is { } root
            && DatabaseProjectSystem.ProjectsIn(root).Count > 0
            && new DatabaseProjectSystem().CanLoad(root))
        {
            // With no file open, the folder keeps the full 105.
            if (file is not null && !DatabaseExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                return 60;
            return 105;
        }

        return 0;
    }

    public async Task<int> BuildAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var projects = ProjectsFor(context, output);
        if (projects.Count == 0)
        {
            output.WriteLine("Nothing to build: no database project (.sqlproj) was found.");
            return 0;
        }

        var exitCode = 0;
        foreach (var project in projects)
        {
            output.WriteLine($"------ Build: {project.Name} ({project.PlatformName}) ------");
            if (project.Platform == DatabasePlatform.SqlServer && !BuildsDacpac)
                output.WriteLine("Checked here without a .dacpac: TordaTia Studio builds the .dacpac.");

            // SQL Server with BuildsDacpac off, and every other platform, is checked by
            // BuildModel; only SQL Server with BuildsDacpac on goes to dotnet build.
            var code = project.Platform == DatabasePlatform.SqlServer && !BuildsDacpac
                ? BuildModel(project, context.Configuration, output)
                : project.Platform == DatabasePlatform.SqlServer
                    ? await BuildSqlServerAsync(project, context, output, cancellationToken)
                    : BuildModel(project, context.Configuration, output);
            // A failure doesn't stop the remaining projects; the last non-zero code is the one
            // returned.
            if (code != 0)
                exitCode = code;
        }

        return exitCode;
    }

    private static async Task<int> BuildSqlServerAsync(SqlProject project, BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        // The .NET SDK builds the .sqlproj into the .dacpac, and its own
        // diagnostics come to the output.
        var code = await ProcessRunner.RunAsync("dotnet",
            ["build", project.Path, "-nologo", "-c", Configuration(context)],
            project.Directory, output, cancellationToken);
        // -1 is read as dotnet not starting at all; any other code, failing ones included, is the
        // SDK build's own result.
        if (code != -1)
            return code;

        // No .NET SDK on the machine: the build is still meant to be
        // able to fail, so the scripts are checked here, and say so.
        output.WriteLine("The .NET SDK wasn't found, so the project is checked here instead; install it (https://dot.net) to build the .dacpac as Visual Studio does.");
        return BuildModel(project, context.Configuration, output);
    }

    /// <summary>The build's check, on its own: compile the scripts into the model, write it, and report what was checked.</summary>
    internal static int BuildModel(SqlProject project, string? configuration, IOutputPane output)
    {
        var builder = new SchemaBuilder(project);
        var files = project.BuildFiles();
        // Unreadable scripts count as errors, so they fail the build even when everything else
        // checks.
        var unreadable = 0;
        foreach (var file in files)
        {
            // A script that won't open is a report against that script,
            // not the end of the build.
            try
            {
                builder.AddFile(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                output.WriteLine($"{file}: error MDB000: The script couldn't be read: {ex.Message}");
                unreadable++;
            }
        }

        var model = builder.Check();
        // Sorted by file (ignoring case), line, then column, so the report doesn't depend on the
        // order the scripts were added.
        foreach (var problem in builder.Problems
            .OrderBy(p => p.File, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Line)
            .ThenBy(p => p.Column))
            output.WriteLine(problem.ToString());

        var errors = builder.Problems.Count(p => p.Severity == BuildProblemSeverity.Error) + unreadable;
        var warnings = builder.Problems.Count(p => p.Severity == BuildProblemSeverity.Warning);
        output.WriteLine($"{files.Count} script(s), {model.Objects.Count} object(s): {errors} error(s), {warnings} warning(s).");

        // With any error, nothing is written to the model path.
        if (errors > 0)
            return 1;

        var path = SchemaModel.PathFor(project, configuration);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // UTF-8 without a byte order mark.
        File.WriteAllText(path, model.ToJson(), new UTF8Encoding(false));
        output.WriteLine($"{project.Name} -> {path}");
        return 0;
    }

    public async Task<int> CleanAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        foreach (var project in ProjectsFor(context, output))
        {
            // The .dacpac goes through the .NET SDK's clean where one
            // built it; what the plugin wrote is cleared by hand.
            if (project.Platform == DatabasePlatform.SqlServer && BuildsDacpac)
            {
                var code = await ProcessRunner.RunAsync("dotnet",
                    ["clean", project.Path, "-nologo", "-c", Configuration(context)],
                    project.Directory, output, cancellationToken);
                // A clean that couldn't start (-1) doesn't stop the plugin's own file from being
                // deleted; any other failure ends the whole clean there.
                if (code is not (0 or -1))
                    return code;
            }

            var path = SchemaModel.PathFor(project, context.Configuration);
            if (File.Exists(path))
            {
                File.Delete(path);
                output.WriteLine($"Deleted {path}");
            }
        }

        return 0;
    }

    public Task<int> RunAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        output.WriteLine("A database project isn't run: it's deployed to a database. Build checks it.");
        // Always 1: running is reported as a failure.
        return Task.FromResult(1);
    }

    public IBuildOutputParser CreateOutputParser(BuildContext context) =>
        new MsBuildOutputParser(context.WorkspaceRoot ?? Path.GetDirectoryName(context.ActiveFile)!);

    /// <summary>
    /// Only the dotnet calls get the Debug default; BuildModel and SchemaModel.PathFor receive the
    /// context's configuration as it is, which may be null.
    /// </summary>
    private static string Configuration(BuildContext context) => context.Configuration ?? "Debug";

    /// <summary>The database projects this build decided on: the startup project itself, else the one that owns the active file - and the open folder's own projects, out of any project.</summary>
    private static List<SqlProject> ProjectsFor(BuildContext context, IOutputPane output)
    {
        string[] found;
        if (context.StartupProject is { } startup && SqlProject.IsProjectFile(startup))
        {
            found = [startup];
        }
        else if (context.ActiveFile is { } file
            && OwningProject(file, context.WorkspaceRoot) is { } owner)
        {
            found = [owner];
        }
        else if (context.WorkspaceRoot is { } root)
        {
            // Out of any project: the open folder's own projects are the
            // ones being worked on.
            found = [.. DatabaseProjectSystem.ProjectsIn(root)];
        }
        else
        {
            found = [];
        }

        var projects = new List<SqlProject>();
        // Listed paths that no longer exist are skipped without a message; a project file that
        // can't be read is reported, and the rest are still built.
        foreach (var path in found.Where(File.Exists))
        {
            try
            {
                projects.Add(SqlProject.Read(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException or InvalidDataException)
            {
                output.WriteLine($"{path}: error MDB000: The project file couldn't be read: {ex.Message}");
            }
        }

        return projects;
    }

    /// <summary>The database project whose folder the file belongs to - the nearest .sqlproj up from the file, stopping at the open folder (with no open folder, only the file's own folder is searched).</summary>
    internal static string? OwningProject(string file, string? workspaceRoot)
    {
        if (SqlProject.IsProjectFile(file))
            return file;

        // Trailing separators are trimmed on both sides of the comparison below, so "C:\work\"
        // matches "C:\work".
        var root = workspaceRoot is null ? null : Path.GetFullPath(workspaceRoot).TrimEnd(Path.DirectorySeparatorChar);
        var directory = Path.GetDirectoryName(Path.GetFullPath(file));
        while (directory is not null)
        {
            try
            {
                // With several .sqlproj in one folder, the first one enumerated wins.
                if (Directory.EnumerateFiles(directory, "*.sqlproj").FirstOrDefault() is { } project)
                    return project;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder that can't be listed ends the search with no owner rather than looking
                // further up.
                return null;
            }

            // Not past the open folder.
            if (root is null || string.Equals(directory.TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase))
                break;

            directory = Path.GetDirectoryName(directory);
        }

        return null;
    }
}
