/*
 * Builds one project template for each entry in DatabasePlatforms.All and, when a template is
 * chosen, writes a new .sqlproj for it. If the request names no existing solution, it also writes
 * a one-project .slnx and, unless one already exists, a .gitignore. Every file goes through Write,
 * which gives it LF line endings, exactly one trailing newline and UTF-8 without a byte order
 * mark.
 */
using System;
using System.IO;
using System.Linq;

namespace TordaTia.Plugin.Database;

/// <summary>
/// The visible database projects - one per supported dialect - and what creating
/// one does.
/// </summary>
internal static class DatabaseTemplates
{
    public const string Category = "Database";

    /// <summary>The .slnx project type for an sqlproj's project.</summary>
    internal const string SdkProjectType = "42ea0dbd-9cf1-443e-919e-be9c484e4577";

    /// <summary>
    /// Template ids are "database." plus the platform name in lower case, and Order is the position
    /// in DatabasePlatforms.All, so the list keeps that order. The third callback argument is
    /// ignored, and Create runs synchronously inside Task.FromResult.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<TordaTia.Sdk.ProjectTemplate> All() =>
        DatabasePlatforms.All.Select(static (info, index) =>
            new TordaTia.Sdk.ProjectTemplate(
                "database." + info.Platform.ToString().ToLowerInvariant(),
                Name(info),
                Category,
                (request, output, _) =>
                    System.Threading.Tasks.Task.FromResult(
                        Create(info.Platform, request, output)))
            {
                Description = info.Platform switch
                    {
                        DatabasePlatform.Iso => "A database project in ISO standard SQL, for any database",
                        DatabasePlatform.SqlServer =>
                            "A SQL Server database project (Microsoft.Build.Sql), which Visual Studio opens too",
                        _ => $"A database project in {info.DisplayName}'s SQL",
                    },
                Icon = TordaTia.Sdk.ProjectTemplateIcon.Database,
                Badge = info.Badge,
                DefaultName = Category,
                UsesSolution = true,
                Order = index,
            });

    private static string Name(PlatformInfo info) =>
        info.Platform == DatabasePlatform.Iso
            ? "SQL Database Project"
            : $"{info.DisplayName} Database Project";

    internal static TordaTia.Sdk.ProjectTemplateResult Create(
        DatabasePlatform platform, TordaTia.Sdk.ProjectTemplateRequest request,
        TordaTia.Sdk.IOutputPane output)
    {
        var project = Path.Combine(
            request.ProjectDirectory, request.Name + ".sqlproj");
        Write(project, SqlProject.NewProjectXml(request.Name, platform, Guid.NewGuid()));

        // When the request already names a solution, only the project file is written; the result
        // carries ProjectFile and no .slnx is created or changed.
        if (request.SolutionFile is { } existing)
        {
            output.WriteLine(
                $"Created {request.Name}.sqlproj " +
                $"({DatabasePlatforms.Get(platform).DisplayName}) " +
                $"for {Path.GetFileName(existing)}.");
            return new TordaTia.Sdk.ProjectTemplateResult(true) { ProjectFile = project };
        }

        var solutionName = request.SolutionName ?? request.Name;
        // The entry is the project path relative to SolutionDirectory, with forward slashes, e.g.
        // C:\src and C:\src\Db\Db.sqlproj give "Db/Db.sqlproj", which is XML-escaped before it
        // goes into the Path attribute.
        var entry = Path.GetRelativePath(request.SolutionDirectory, project).Replace('\\', '/');
        Write(
            Path.Combine(request.SolutionDirectory, solutionName + ".slnx"),
            $"<Solution>\r\n  <Project Path=\"{System.Security.SecurityElement.Escape(entry)}\" " +
            $"Type=\"{SdkProjectType}\" />\r\n</Solution>");
        // An existing .gitignore is left untouched.
        var ignore = Path.Combine(request.SolutionDirectory, ".gitignore");
        if (!File.Exists(ignore))
            Write(ignore, "bin/\nobj/\n*.user\n*.dbmdl\n");
        output.WriteLine(
            $"Created {request.Name}.sqlproj " +
            $"({DatabasePlatforms.Get(platform).DisplayName}) in {solutionName}.slnx. " +
            $"Right-click it in Project Explorer and use Add to create its tables, views " +
            $"and procedures.");
        return new TordaTia.Sdk.ProjectTemplateResult(true);
    }

    private static void Write(string path, string text)
    {
        // The parent folder is created first, so a new project or solution directory need not
        // exist beforehand; the CRLF in the .slnx text becomes LF below.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(
            path, text.ReplaceLineEndings("\n").TrimEnd('\n') + "\n",
            new System.Text.UTF8Encoding(false));
    }
}
