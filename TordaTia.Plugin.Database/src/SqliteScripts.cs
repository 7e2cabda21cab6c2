/*
 * Builds one script per SQLite table, with its indexes and triggers appended, and one per view;
 * every statement ends in exactly one semicolon.
 */
namespace TordaTia.Plugin.Database;
internal static class SqliteScripts
{
    public static IReadOnlyList<ScriptedObject> Script(DatabaseSchema schema)
    {
        // Groups index and trigger definitions by table name, case-insensitively; a table with
        // none gets an empty group.
        ILookup<string, string> parts = schema.Indexes
            .Select(i => (i.Table, i.Definition))
            .Concat(schema.Triggers.Select(t => (t.Table, t.Definition)))
            .ToLookup(p => p.Item1, p => Term(p.Item2), StringComparer.OrdinalIgnoreCase);
        List<ScriptedObject> objects = new();
        objects.AddRange(schema.Tables.Select(t => new ScriptedObject("Tables", SqlObjectKind.Table, null, t.Name,
            string.Join("\n\n", new List<string> { Term(SqliteSchemaCompare.Create(t)) }.Concat(parts[t.Name])) + "\n")));
        objects.AddRange(schema.Views.Select(v => new ScriptedObject("Views", SqlObjectKind.View, null, v.Name, Term(v.Definition) + "\n")));
        return objects;
    }
    /// <summary>
    /// "x ;;\n" becomes "x;".
    /// </summary>
    internal static string Term(string sql) => sql.TrimEnd().TrimEnd(';').TrimEnd() + ";";
}
