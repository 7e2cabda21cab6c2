/*
 * Turns a PostgreSQL schema snapshot into a list of per-object scripts, each tagged with a folder
 * name, object kind, schema and name. Index and trigger definitions are grouped by their owning
 * schema and table first, so that the table or view script with that name can append them after
 * its own CREATE statement. Every statement passes through Terminated, so each ends in exactly one
 * semicolon.
 */
namespace TordaTia.Plugin.Database;

/// <summary>Scripts a PostgreSQL database as one file per object.</summary>
internal static class PostgreSqlScripts
{
    private const string DefaultSchema = "public";

    /// <summary>One script per object, with its indexes and triggers folded
    /// into the table that owns them.</summary>
    public static IReadOnlyList<ScriptedObject> Script(DatabaseSchema schema)
    {
        // Lookup keyed by (schema, table). Indexing a key that has no entries yields an empty
        // sequence, so objects without indexes or triggers get only their CREATE statement.
        var parts = schema.Indexes.Select(i => ((i.Schema, i.Table), i.Definition))
            .Concat(schema.Triggers.Select(t => ((t.Schema, t.Table), t.Definition)))
            .ToLookup(p => p.Item1, p => Terminated(p.Item2));
        string Body(string schemaName, string name, string create) => string.Join("\n\n", new[] { Terminated(create) }
            .Concat(parts[(schemaName, name)])) + "\n";

        var objects = new List<ScriptedObject>();
        // Only non-default schemas get a CREATE SCHEMA script, and it carries a null schema.
        objects.AddRange(schema.Schemas.Where(s => s != DefaultSchema)
            .Select(s => new ScriptedObject("Security", SqlObjectKind.Schema, null, s,
                $"CREATE SCHEMA {PostgreSqlSchemaCompare.Quote(s)};\n")));
        objects.AddRange(schema.Extensions.Select(e => new ScriptedObject(
            "Extensions", null, null, e.Name, Terminated(PostgreSqlSchemaCompare.CreateExtension(e)) + "\n")));
        objects.AddRange(schema.Types.Select(t => new ScriptedObject(
            "User Defined Types", SqlObjectKind.Type, t.Schema, t.Name, Terminated(t.Definition) + "\n")));
        objects.AddRange(schema.Sequences.Select(s => new ScriptedObject(
            "Sequences", SqlObjectKind.Sequence, s.Schema, s.Name, Terminated(s.Definition) + "\n")));
        objects.AddRange(schema.Tables.Select(t =>
        {
            // Constraints are sorted by their type's position in "pufcx" and then by ordinal name,
            // which gives a stable order in the generated CREATE TABLE.
            var stripped = t with
            {
                Constraints = t.Constraints.OrderBy(c => PrimaryKeyFirst(c.Type))
                        .ThenBy(c => c.Name, StringComparer.Ordinal).ToList(),
            };
            return new ScriptedObject("Tables", SqlObjectKind.Table, t.Schema, t.Name,
                Body(t.Schema, t.Name, PostgreSqlSchemaCompare.CreateTable(stripped, true)));
        }));
        objects.AddRange(schema.Views.Select(v => new ScriptedObject(
            "Views", SqlObjectKind.View, v.Schema, v.Name,
            Body(v.Schema, v.Name, PostgreSqlSchemaCompare.CreateView(v)))));
        objects.AddRange(schema.Routines.Select(r => new ScriptedObject(
            r.IsProcedure ? "Stored Procedures" : "Functions",
            r.IsProcedure ? SqlObjectKind.Procedure : SqlObjectKind.Function,
            r.Schema, r.Name[..r.Name.IndexOf('(', StringComparison.Ordinal)],
            Terminated(r.Definition) + "\n")));
        return objects;
    }

    /// <summary>
    /// Trims whitespace and any trailing semicolons, then appends one, so "x ;; \n" becomes "x;".
    /// </summary>
    internal static string Terminated(string sql) => sql.TrimEnd().TrimEnd(';').TrimEnd() + ";";
    /// <summary>
    /// A type missing from the string gives -1, which sorts it ahead of 'p' (0).
    /// </summary>
    internal static int PrimaryKeyFirst(char type) => "pufcx".IndexOf(type, StringComparison.Ordinal);
}
