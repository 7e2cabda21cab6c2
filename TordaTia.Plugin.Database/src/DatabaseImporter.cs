/*
 * Reads a live database's schema through the driver for its platform, has the driver script each
 * object, and writes each script as a UTF-8 file under the project directory. Before writing, it
 * builds lowercase keys for the objects the project's build files already define and skips any
 * scripted object with a matching key. The chosen folder structure decides each file's path.
 * File-name-unsafe characters are replaced, and name clashes get numeric suffixes. ImportAsync
 * handles the connection and reporting, and Write can also be called on its own with objects
 * already scripted.
 */
using System.Data.Common;
using System.Text;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Database;

// Imports every object a database has, one SQL document per object, into a SQL project.
internal static class DatabaseImporter
{
    /// <summary>
    /// Used in the import summary; any unlisted structure value reads as "None".
    /// </summary>
    public static string FolderStructureName(FolderStructure structure) => structure switch
    {
        FolderStructure.SchemaObjectType => @"Schema\Object Type",
        FolderStructure.Schema => "Schema",
        FolderStructure.ObjectType => "Object Type",
        _ => "None",
    };

    public static async Task<ImportResult> ImportAsync(SqlProject project, DeploymentTarget source, FolderStructure structure, IOutputPane output, CancellationToken cancellationToken)
    {
        // The source must have a driver and must be on the same platform as the project, so
        // scripts are never imported across dialects.
        if (DatabaseDrivers.For(source.Connection.Platform) is not { } driver || source.Connection.Platform != project.Platform)
            throw new InvalidOperationException($"{project.Name} is a {project.PlatformName} project; set its target platform to {DatabasePlatforms.Get(source.Connection.Platform).DisplayName} (Properties) to import a {DatabasePlatforms.Get(source.Connection.Platform).DisplayName} database.");

        output.WriteLine($"Reading {source}…");
        // The connection is disposed only when the method returns, so it stays open while files
        // are written.
        await using var connection = await driver.OpenAsync(source.Connection, source.Password, source.Database, cancellationToken);
        var schema = await driver.ReadSchemaAsync(connection, cancellationToken);
        var result = Write(project, driver.ScriptObjects(schema), structure);
        foreach (var skipped in result.Skipped)
            output.WriteLine($"Skipped {skipped}: the project already defines it.");
        // The "; N skipped" tail appears only when at least one object was skipped.
        output.WriteLine($"Imported {result.Written.Count} object(s) from {source} into {project.Name} ({FolderStructureName(structure)}){(result.Skipped.Count > 0 ? $"; {result.Skipped.Count} skipped" : "")}.");
        return result;
    }

    // One file per object; a Build item goes into the project file for each only while the
    // project lists its build items explicitly — one that globs its sources picks the files
    // up by itself. An object the project already defines is skipped.
    internal static ImportResult Write(SqlProject project, IReadOnlyList<ScriptedObject> objects, FolderStructure structure)
    {
        var existing = ExistingObjects(project);
        var defaultSchema = project.PlatformInfo.DefaultSchema;
        // Paths claimed during this run, compared ignoring case, so two objects whose names differ
        // only in case still get separate files.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var written = new List<string>();
        var skipped = new List<string>();
        foreach (var item in objects)
        {
            var name = item.Schema is null ? item.Name : $"{item.Schema}.{item.Name}";
            // Objects without a kind are never matched and are always written. A schema is keyed
            // without a schema part, and other objects fall back to the platform default, so on
            // SQL Server a scripted table Orders with no schema matches the project's dbo.Orders
            // as "object:dbo.orders".
            if (item.Kind is { } kind && existing.Contains(Key(kind, kind is SqlObjectKind.Schema ? null : item.Schema ?? defaultSchema, item.Name)))
            {
                skipped.Add($"{name} ({item.Folder})");
                continue;
            }
            var path = FreePath(project.Directory, RelativePath(item, structure), used);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Line endings become "\n" and no byte-order mark is written.
            File.WriteAllText(path, item.Text.ReplaceLineEndings("\n"), new UTF8Encoding(false));
            written.Add(path);
        }
        // For example, C:\proj\dbo\Tables\Orders.sql under C:\proj is added as
        // dbo\Tables\Orders.sql, always with backslashes.
        if (!project.DefaultItems && written.Count > 0)
            SqlItems.AddItems(project.Path,
                [.. written.Select(p => ("Build", Path.GetRelativePath(project.Directory, p).Replace('/', '\\'), false))]);
        return new ImportResult(written, skipped);
    }

    // The path an object is written to under the given folder structure.
    internal static string RelativePath(ScriptedObject item, FolderStructure structure)
    {
        var name = Safe(item.Name);
        // A schema, or an object with neither kind nor schema. Under None, the folder becomes a
        // suffix: a Security item s gives s.schema.sql, and a folder Roles gives s.roles.sql.
        if (item.Schema is null && item.Kind is null or SqlObjectKind.Schema)
            return structure == FolderStructure.None
                ? Safe(item.Name) + (item.Folder == "Security" ? ".schema.sql" : $".{item.Folder.ToLowerInvariant()}.sql")
                : Path.Combine(item.Folder, name + ".sql");
        // Other schema-less objects get a folder only when the structure groups by object type.
        if (item.Schema is null)
            return structure switch
            {
                FolderStructure.SchemaObjectType or FolderStructure.ObjectType => Path.Combine(item.Folder, name + ".sql"),
                _ => name + ".sql",
            };
        var schema = Safe(item.Schema);
        // Given schema dbo, name Orders and folder Tables, the results are dbo/Tables/Orders.sql,
        // dbo/Orders.sql, Tables/dbo.Orders.sql, or dbo.Orders.sql for None.
        return structure switch
        {
            FolderStructure.SchemaObjectType => Path.Combine(schema, item.Folder, name + ".sql"),
            FolderStructure.Schema => Path.Combine(schema, name + ".sql"),
            FolderStructure.ObjectType => Path.Combine(item.Folder, schema + "." + name + ".sql"),
            _ => schema + "." + name + ".sql",
        };
    }

    private static string FreePath(string directory, string relative, HashSet<string> used)
    {
        var path = Path.Combine(directory, relative);
        var stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
        // The loop stops only when no file exists at the path and the path was newly added to
        // used. If Orders.sql is taken, the next tries are Orders_2.sql, then Orders_3.sql.
        for (var suffix = 2; File.Exists(path) || !used.Add(path); suffix++)
            path = $"{stem}_{suffix}.sql";
        return path;
    }

    private static string Safe(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // For example, "a/b. " becomes "a_b. ", then "a_b." after trimming, then "a_b". A name
        // that ends up empty becomes "_".
        var safe = new string([.. name.Select(c => invalid.Contains(c) ? '_' : c)]).Trim().TrimEnd('.');
        return safe.Length == 0 ? "_" : safe;
    }

    // What the project says about an object, keyed for comparison with a database's:
    // kind + schema + name, lower-cased.
    private static string Key(SqlObjectKind kind, string? schema, string name) =>
        $"{(kind is SqlObjectKind.Schema or SqlObjectKind.Trigger or SqlObjectKind.Type ? kind.ToString() : "object")}:{schema}.{name}".ToLowerInvariant();

    // The objects the project's own sources define.
    private static HashSet<string> ExistingObjects(SqlProject project)
    {
        var schema = new SchemaBuilder(project);
        foreach (var file in project.BuildFiles())
        {
            // Only I/O and access errors are swallowed. Any other failure while reading a file
            // ends the import.
            try { schema.AddFile(file); }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { } // skip an unreadable file
        }
        var defaultSchema = project.PlatformInfo.DefaultSchema;
        // Keys are built exactly as Write builds them, so both sides match on kind, schema and
        // name.
        return [.. schema.Check().Objects.Select(o => Key(o.Kind, o.Kind is SqlObjectKind.Schema ? null : o.Schema ?? defaultSchema, o.Name))];
    }
}
