/*
 * Builds the project's new-item menu and creates the chosen object script on disk. TemplatesFor
 * turns every kind that Kinds allows for the project's platform into a template, and each
 * template's callback runs Create. Create refuses a second pre- or post-deployment script, takes
 * the schema from the target folder through SchemaFor, writes the statement from Text, and for the
 * three script kinds records the file in the project file through AddItems. AddItems reloads the
 * project file and saves it again on each call, so it holds no state between calls.
 */
namespace TordaTia.Plugin.Database;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TordaTia.Sdk;

/// <summary>
/// The new-item menu: the object scripts a project can hold. Each template
/// writes the file (the platform's statement, schema-qualified, reusing the
/// folder's schema when the path says one) and wires the build (a pre-/post-deployment
/// script into the matching <c>PreDeploy</c>/<c>PostDeploy</c>, a script out of
/// <c>Build</c>).
/// </summary>
internal static class SqlItems
{
    /// <summary>
    /// Matched without regard to case, so a folder named "tables" counts too. Only the second
    /// segment of the folder path under the project is checked against this set.
    /// </summary>
    private static readonly HashSet<string> TypeFolders = new(StringComparer.OrdinalIgnoreCase)
        { "Tables", "Views", "Stored Procedures", "Functions", "Sequences", "Indexes", "Synonyms", "User Defined Types" };

    /// <summary>
    /// The callback ignores every part of the request except Name and Directory. It is not async,
    /// so an exception from Create (such as the duplicate deployment script refusal) is thrown from
    /// the callback call itself instead of coming back as a faulted task.
    /// </summary>
    public static IReadOnlyList<ProjectItemTemplate> TemplatesFor(SqlProject project)
    {
        // A fresh list is built on each call, so the menu follows the platform the project has at
        // that moment.
        var templates = new List<ProjectItemTemplate>();
        templates.AddRange(Kinds(project.Platform).Select(kind => new ProjectItemTemplate(
            Title(kind), DefaultName(kind), ".sql", request =>
                Task.FromResult(Create(project, kind, request.Name, request.Directory)))
        {
            // Trigger falls under "objects" along with the tables, views and other statements;
            // only Schema and the three script kinds get their own groups.
            Icon = Icon(kind),
            Group = kind is SqlItemKind.Schema ? "schema"
                  : kind is SqlItemKind.PreDeploymentScript or SqlItemKind.PostDeploymentScript or SqlItemKind.Script ? "scripts" : "objects",
        }));
        return templates;
    }

    /// <summary>The object kinds a platform's scripts can hold.</summary>
    internal static IEnumerable<SqlItemKind> Kinds(DatabasePlatform platform) =>
        Enum.GetValues<SqlItemKind>().Where(kind => kind switch
        {
            SqlItemKind.Index => true,
            SqlItemKind.Sequence => platform is not (DatabasePlatform.MySql or DatabasePlatform.Sqlite),
            SqlItemKind.Schema => platform is DatabasePlatform.SqlServer or DatabasePlatform.PostgreSql or DatabasePlatform.Oracle,
            SqlItemKind.StoredProcedure or SqlItemKind.Function => platform is not DatabasePlatform.Sqlite,
            SqlItemKind.Trigger => platform is DatabasePlatform.Sqlite,
            _ => true,
        });

    /// <summary>
    /// Every kind not listed shows its enum name, so Table appears as "Table" and Trigger as
    /// "Trigger".
    /// </summary>
    private static string Title(SqlItemKind kind) => kind switch
    {
        SqlItemKind.StoredProcedure => "Stored Procedure",
        SqlItemKind.PreDeploymentScript => "Pre-Deployment Script",
        SqlItemKind.PostDeploymentScript => "Post-Deployment Script",
        SqlItemKind.Script => "Script (Not in Build)",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Create appends ".sql" to this name, so the pre-deployment default becomes the file
    /// Script.PreDeployment.sql.
    /// </summary>
    private static string DefaultName(SqlItemKind kind) => kind switch
    {
        SqlItemKind.StoredProcedure => "Procedure",
        SqlItemKind.PreDeploymentScript => "Script.PreDeployment",
        SqlItemKind.PostDeploymentScript => "Script.PostDeployment",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Index and Sequence share one icon, and the three script kinds fall to "script".
    /// </summary>
    private static string Icon(SqlItemKind kind) => kind switch
    {
        SqlItemKind.Table => "table",
        SqlItemKind.View => "view",
        SqlItemKind.StoredProcedure => "procedure",
        SqlItemKind.Function => "function",
        SqlItemKind.Schema => "schema",
        SqlItemKind.Index or SqlItemKind.Sequence => "database",
        SqlItemKind.Trigger => "lightbulb",
        _ => "script",
    };

    /// <summary>
    /// Writes the new item's statement under <paramref name="directory"/>, with its
    /// schema-qualified name; wires the deployment scripts and build inclusion;
    /// returns the file's path.
    /// </summary>
    internal static string Create(SqlProject project, SqlItemKind kind, string name, string directory)
    {
        // The name always gets ".sql" appended. The directory may not exist yet; it is created
        // just before the write.
        var path = Path.Combine(directory, name + ".sql");
        // For a project in C:\p and a directory C:\p\dbo\Tables with the name Orders, this gives
        // dbo\Tables\Orders.sql, the form stored in the project file.
        var relative = Path.GetRelativePath(project.Directory, path);
        // A project has one pre-/post-deployment file: a kind that already has
        // one refuses, telling the next step.
        if (kind == SqlItemKind.PreDeploymentScript
            && project.PreDeploy.FirstOrDefault() is { } preexisting)
            throw new InvalidOperationException($"The project already has a pre-deployment script, {Path.GetRelativePath(project.Directory, preexisting)}. A project has only one; include other scripts from it.");
        // Both checks run before anything touches the disk or the project file, so a refused
        // request leaves nothing behind. The message names the existing file relative to the
        // project.
        if (kind == SqlItemKind.PostDeploymentScript
            && project.PostDeploy.FirstOrDefault() is { } postexisting)
            throw new InvalidOperationException($"The project already has a post-deployment script, {Path.GetRelativePath(project.Directory, postexisting)}. A project has only one; include other scripts from it.");
        // This is null only when the platform has no default schema; Text then passes the null to
        // Qualify.
        var schema = SchemaFor(project, directory);
        var sql = Text(project.PlatformInfo, kind, schema, name);
        // Does nothing when the folder already exists, which covers the usual case of adding into
        // an existing type folder.
        Directory.CreateDirectory(directory);
        // The templates are written with \r\n. They are normalized to \n, trailing newlines are
        // stripped, and exactly one is added back, all encoded as UTF-8 without a byte-order mark.
        // File.WriteAllText replaces any file already at the path.
        File.WriteAllText(path, sql.ReplaceLineEndings("\n").TrimEnd('\n') + "\n", new System.Text.UTF8Encoding(false));
        // On Linux or macOS GetRelativePath returns '/' separators; converting them to backslashes
        // keeps project entries in the same form on every OS.
        var relativeItem = relative.Replace('/', '\\');
        // Object kinds such as Table or Index fall through this switch, so the project file is
        // left untouched for them.
        switch (kind)
        {
            case SqlItemKind.PreDeploymentScript:
                AddItems(project.Path, ("PreDeploy", relativeItem, false));
                break;
            case SqlItemKind.PostDeploymentScript:
                AddItems(project.Path, ("PostDeploy", relativeItem, false));
                break;
            case SqlItemKind.Script: // on disk, but out of the build
                // Two entries go into one ItemGroup: the file is removed from Build and included
                // as None, so it stays listed in the project without being compiled.
                AddItems(project.Path, ("Build", relativeItem, true), ("None", relativeItem, false));
                break;
        }
        return path;
    }

    /// <summary>
    /// The schema to stamp a new object with: the first folder of the path when the
    /// folder under it is a known type folder (<c>Tables</c>, <c>Stored Procedures</c>,
    /// ...) and the platform has schemas, else the platform's default schema.
    /// </summary>
    internal static string? SchemaFor(SqlProject project, string directory)
    {
        // Splitting on both separators handles mixed paths. For example, "dbo/Tables" becomes
        // ["dbo", "Tables"]. The project folder itself gives ".", a single segment.
        var parts = Path.GetRelativePath(project.Directory, directory).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // "Sales\Stored Procedures" yields Sales. "Sales\Misc" and a bare "." yield the default.
        // "..\x\Tables" is rejected because the first segment is "..", which is a folder outside
        // the project. Segments past the second are ignored, so "Sales\Tables\Archive" still
        // yields Sales. A platform whose default schema is null never takes a schema from the
        // folder.
        return parts is [var schema, var type, ..] && schema != ".." && TypeFolders.Contains(type)
            && project.PlatformInfo.DefaultSchema != null
            ? schema : project.PlatformInfo.DefaultSchema;
    }

    /// <summary>
    /// Picks the statement by platform first and then by kind. Text does not consult Kinds, so a
    /// kind that a branch lacks, such as Trigger outside SQLite, throws
    /// ArgumentOutOfRangeException. A platform with no branch of its own gets the generic
    /// statements at the end.
    /// </summary>
    internal static string Text(PlatformInfo info, SqlItemKind kind, string? schema, string name)
    {
        // Computed once and used by most kinds. Index instead qualifies a placeholder table and
        // quotes only its own name, while Schema quotes the bare name and ignores the schema.
        var qualified = info.Qualify(schema, name);
        // SQL Server statements carry no trailing semicolons, and deployment scripts here get the
        // SQLCMD header with the :r include example.
        if (info.Platform == DatabasePlatform.SqlServer)
        {
            return kind switch
            {
                SqlItemKind.Table => $"CREATE TABLE {qualified}\r\n(\r\n\t[Id] INT NOT NULL PRIMARY KEY\r\n)",
                SqlItemKind.View => $"CREATE VIEW {qualified}\r\n\tAS SELECT * FROM [SomeTableOrView]",
                SqlItemKind.StoredProcedure => $"CREATE PROCEDURE {qualified}\r\n\t@param1 int = 0,\r\n\t@param2 int\r\nAS\r\n\tSELECT @param1, @param2\r\nRETURN 0",
                SqlItemKind.Function => $"CREATE FUNCTION {qualified}\r\n(\r\n\t@param1 int,\r\n\t@param2 int\r\n)\r\nRETURNS INT\r\nAS\r\nBEGIN\r\n\tRETURN @param1 + @param2\r\nEND",
                SqlItemKind.Index => $"CREATE INDEX {info.Quote(name)}\r\n\tON {info.Qualify(schema, "SomeTable")}\r\n\t(SomeColumn)",
                SqlItemKind.Sequence => $"CREATE SEQUENCE {qualified}\r\n\tAS INT\r\n\tSTART WITH 1\r\n\tINCREMENT BY 1",
                SqlItemKind.Schema => $"CREATE SCHEMA {info.Quote(name)}",
                SqlItemKind.PreDeploymentScript => SqlCmdScriptHeader("Pre", "before"),
                SqlItemKind.PostDeploymentScript => SqlCmdScriptHeader("Post", "after"),
                SqlItemKind.Script => "/*\r\nScript (not in the build): a place for SQL to run by hand, such as test data or queries.\r\n--------------------------------------------------------------------------------------\r\n*/",
                _ => throw new ArgumentOutOfRangeException(nameof(kind)),
            };
        }
        // In this branch the index name is inserted exactly as typed, without Quote, unlike the
        // other branches.
        if (info.Platform == DatabasePlatform.PostgreSql)
        {
            return kind switch
            {
                SqlItemKind.Table => $"CREATE TABLE {qualified} (\r\n    id integer GENERATED ALWAYS AS IDENTITY PRIMARY KEY\r\n);",
                SqlItemKind.View => $"CREATE VIEW {qualified} AS\r\nSELECT *\r\nFROM SomeTableOrView;",
                SqlItemKind.StoredProcedure => $"CREATE PROCEDURE {qualified}(param1 integer, param2 integer)\r\nLANGUAGE plpgsql\r\nAS $$\r\nBEGIN\r\n    RAISE NOTICE 'param1 = %, param2 = %', param1, param2;\r\nEND;\r\n$$;",
                SqlItemKind.Function => $"CREATE FUNCTION {qualified}(param1 integer, param2 integer)\r\nRETURNS integer\r\nLANGUAGE sql\r\nIMMUTABLE\r\nAS $$\r\n    SELECT param1 + param2;\r\n$$;",
                SqlItemKind.Index => $"CREATE INDEX {name} ON {info.Qualify(schema, "some_table")} (some_column);",
                SqlItemKind.Sequence => $"CREATE SEQUENCE {qualified} AS integer START WITH 1 INCREMENT BY 1;",
                SqlItemKind.Schema => $"CREATE SCHEMA {info.Quote(name)};",
                SqlItemKind.PreDeploymentScript => ScriptHeader("Pre", "before"),
                SqlItemKind.PostDeploymentScript => ScriptHeader("Post", "after"),
                SqlItemKind.Script => "/*\r\nScript (not in the build): a place for SQL to run by hand, such as test data or queries.\r\n--------------------------------------------------------------------------------------\r\n*/",
                _ => throw new ArgumentOutOfRangeException(nameof(kind)),
            };
        }
        // MariaDb shares the MySQL statements. MariaDb is not excluded from Sequence in Kinds,
        // while MySQL is.
        if (info.Platform is DatabasePlatform.MySql or DatabasePlatform.MariaDb)
        {
            return kind switch
            {
                SqlItemKind.Table => $"CREATE TABLE {qualified} (\r\n    Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY\r\n);",
                SqlItemKind.View => $"CREATE VIEW {qualified} AS\r\nSELECT *\r\nFROM SomeTableOrView;",
                SqlItemKind.StoredProcedure => $"CREATE PROCEDURE {qualified}(IN param1 INT, IN param2 INT)\r\nBEGIN\r\n    SELECT param1, param2;\r\nEND;",
                SqlItemKind.Function => $"CREATE FUNCTION {qualified}(param1 INT, param2 INT)\r\nRETURNS INT\r\nDETERMINISTIC\r\nRETURN param1 + param2;",
                SqlItemKind.Index => $"CREATE INDEX {info.Quote(name)} ON {info.Qualify(schema, "SomeTable")} (SomeColumn);",
                SqlItemKind.Sequence => $"CREATE SEQUENCE {qualified} START WITH 1 INCREMENT BY 1;",
                SqlItemKind.Schema => $"CREATE SCHEMA {info.Quote(name)};",
                SqlItemKind.PreDeploymentScript => ScriptHeader("Pre", "before"),
                SqlItemKind.PostDeploymentScript => ScriptHeader("Post", "after"),
                SqlItemKind.Script => "/*\r\nScript (not in the build): a place for SQL to run by hand, such as test data or queries.\r\n--------------------------------------------------------------------------------------\r\n*/",
                _ => throw new ArgumentOutOfRangeException(nameof(kind)),
            };
        }
        // The procedure and function bodies close with END followed by the unquoted name as typed.
        if (info.Platform == DatabasePlatform.Oracle)
        {
            return kind switch
            {
                SqlItemKind.Table => $"CREATE TABLE {qualified} (\r\n    Id NUMBER GENERATED ALWAYS AS IDENTITY PRIMARY KEY\r\n);",
                SqlItemKind.View => $"CREATE VIEW {qualified} AS\r\nSELECT *\r\nFROM SomeTableOrView;",
                SqlItemKind.StoredProcedure => $"CREATE PROCEDURE {qualified} (param1 IN NUMBER, param2 IN NUMBER)\r\nAS\r\nBEGIN\r\n    DBMS_OUTPUT.PUT_LINE(param1 || ', ' || param2);\r\nEND {name};",
                SqlItemKind.Function => $"CREATE FUNCTION {qualified} (param1 IN NUMBER, param2 IN NUMBER)\r\nRETURN NUMBER\r\nAS\r\nBEGIN\r\n    RETURN param1 + param2;\r\nEND {name};",
                SqlItemKind.Index => $"CREATE INDEX {info.Quote(name)} ON {info.Qualify(schema, "SomeTable")} (SomeColumn);",
                SqlItemKind.Sequence => $"CREATE SEQUENCE {qualified} START WITH 1 INCREMENT BY 1;",
                SqlItemKind.Schema => $"CREATE SCHEMA {info.Quote(name)};",
                SqlItemKind.PreDeploymentScript => ScriptHeader("Pre", "before"),
                SqlItemKind.PostDeploymentScript => ScriptHeader("Post", "after"),
                SqlItemKind.Script => "/*\r\nScript (not in the build): a place for SQL to run by hand, such as test data or queries.\r\n--------------------------------------------------------------------------------------\r\n*/",
                _ => throw new ArgumentOutOfRangeException(nameof(kind)),
            };
        }
        // The only branch with a Trigger case, matching Kinds, which offers Trigger only on
        // SQLite.
        if (info.Platform == DatabasePlatform.Sqlite)
        {
            return kind switch
            {
                SqlItemKind.Table => $"CREATE TABLE {qualified} (\r\n    Id INTEGER PRIMARY KEY\r\n);",
                SqlItemKind.View => $"CREATE VIEW {qualified} AS\r\nSELECT *\r\nFROM SomeTableOrView;",
                SqlItemKind.StoredProcedure => $"CREATE PROCEDURE {qualified} (IN param1 INTEGER, OUT result INTEGER)\r\nBEGIN\r\n    SET result = param1 * 2;\r\nEND;",
                SqlItemKind.Function => $"CREATE FUNCTION {qualified} (param1 INTEGER, param2 INTEGER)\r\nRETURNS INTEGER\r\nRETURN param1 + param2;",
                SqlItemKind.Trigger =>
                    $"CREATE TRIGGER {info.Quote(name)} AFTER UPDATE ON SomeTable\r\nFOR EACH ROW\r\nBEGIN\r\n    SELECT 1;\r\nEND;",
                SqlItemKind.Index => $"CREATE INDEX {info.Quote(name)} ON {info.Qualify(schema, "SomeTable")} (SomeColumn);",
                SqlItemKind.Sequence => $"CREATE SEQUENCE {qualified} START WITH 1 INCREMENT BY 1;",
                SqlItemKind.Schema => $"CREATE SCHEMA {info.Quote(name)};",
                SqlItemKind.PreDeploymentScript => ScriptHeader("Pre", "before"),
                SqlItemKind.PostDeploymentScript => ScriptHeader("Post", "after"),
                SqlItemKind.Script => "/*\r\nScript (not in the build): a place for SQL to run by hand, such as test data or queries.\r\n--------------------------------------------------------------------------------------\r\n*/",
                _ => throw new ArgumentOutOfRangeException(nameof(kind)),
            };
        }
        // The generic statements also lack a Trigger case, so Trigger on a platform without a
        // branch of its own throws.
        return kind switch
        {
            SqlItemKind.Table => $"CREATE TABLE {qualified} (\r\n    Id INTEGER NOT NULL PRIMARY KEY\r\n);",
            SqlItemKind.View => $"CREATE VIEW {qualified} AS\r\nSELECT *\r\nFROM SomeTableOrView;",
            SqlItemKind.StoredProcedure => $"CREATE PROCEDURE {qualified} (IN param1 INTEGER, OUT result INTEGER)\r\nBEGIN\r\n    SET result = param1 * 2;\r\nEND;",
            SqlItemKind.Function => $"CREATE FUNCTION {qualified} (param1 INTEGER, param2 INTEGER)\r\nRETURNS INTEGER\r\nRETURN param1 + param2;",
            SqlItemKind.Index => $"CREATE INDEX {info.Quote(name)} ON {info.Qualify(schema, "SomeTable")} (SomeColumn);",
            SqlItemKind.Sequence => $"CREATE SEQUENCE {qualified} START WITH 1 INCREMENT BY 1;",
            SqlItemKind.Schema => $"CREATE SCHEMA {info.Quote(name)};",
            SqlItemKind.PreDeploymentScript => ScriptHeader("Pre", "before"),
            SqlItemKind.PostDeploymentScript => ScriptHeader("Post", "after"),
            SqlItemKind.Script => "/*\r\nScript (not in the build): a place for SQL to run by hand, such as test data or queries.\r\n--------------------------------------------------------------------------------------\r\n*/",
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }

    /// <summary>A SQL Server pre-/post-deployment script's SQLCMD header.</summary>
    private static string SqlCmdScriptHeader(string which, string when) =>
        $"/*\r\n {which}-Deployment Script Template\r\n--------------------------------------------------------------------------------------\r\n This file contains SQL statements that will be executed {when} the build script.\r\n Use SQLCMD syntax to include a file in the {which.ToLowerInvariant()}-deployment script.\r\n Example:      :r .\\myfile.sql\r\n Use SQLCMD syntax to reference a variable in the {which.ToLowerInvariant()}-deployment script.\r\n Example:      :setvar TableName MyTable\r\n               SELECT * FROM [$(TableName)]\r\n--------------------------------------------------------------------------------------\r\n*/";

    /// <summary>
    /// Used by every platform except SQL Server. It describes the script running before or after
    /// the objects deploy, on every deployment, and carries no SQLCMD syntax.
    /// </summary>
    private static string ScriptHeader(string which, string when) =>
        $"/*\r\n {which}-Deployment Script\r\n--------------------------------------------------------------------------------------\r\n The statements in this file run {when} the database's objects are deployed, on every\r\n deployment: write them so they can run again (seed data that checks for itself first).\r\n--------------------------------------------------------------------------------------\r\n*/";

    /// <summary>
    /// Adds <c>&lt;ItemGroup&gt;&lt;{kind} [Remove|Include]="..."&gt;</c> to the
    /// project file, preserving line endings.
    /// </summary>
    internal static void AddItems(string projectPath, params (string Kind, string Item, bool Remove)[] items)
    {
        // Load returns the parsed document together with the file's line ending, which goes back
        // into Save so the file keeps its original style.
        var (doc, newLine) = SqlProject.Load(projectPath);
        var root = doc.Root!;
        // Each new element takes the root's namespace; an element without it under a namespaced
        // root would be written out with an empty xmlns attribute.
        var ns = root.Name.Namespace;
        var group = new System.Xml.Linq.XElement(ns + "ItemGroup");
        foreach (var (kind, item, remove) in items)
        {
            // Each item is indented four spaces inside the group, and the closing text node puts
            // the group's end tag back at two spaces.
            group.Add(new System.Xml.Linq.XText("\n    "));
            group.Add(new System.Xml.Linq.XElement(ns + kind,
                new System.Xml.Linq.XAttribute(remove ? "Remove" : "Include", item)));
        }
        group.Add(new System.Xml.Linq.XText("\n  "));
        // When the root ends with whitespace before its closing tag, the group is inserted ahead
        // of that whitespace, so the closing tag keeps its layout. Otherwise the group is
        // appended, followed by a newline before the closing tag.
        if (root.LastNode is System.Xml.Linq.XText indent)
            indent.AddBeforeSelf(new System.Xml.Linq.XText("\n  "), group);
        else
            root.Add(new System.Xml.Linq.XText("\n  "), group, new System.Xml.Linq.XText("\n"));
        // Each call saves the file on its own, so one Create call writes the project file once,
        // whether it adds one entry or two.
        SqlProject.Save(doc, projectPath, newLine);
    }
}
