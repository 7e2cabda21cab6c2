/*
 * Generates a CREATE script per object of a loaded Oracle schema, listing sequences, tables,
 * views, standalone routines, packages and triggers in that order. Every script passes through
 * JoinStatements, which terminates each statement and separates statements with blank lines.
 */
namespace TordaTia.Plugin.Database;

/// <summary>
/// Object-level scripting (DDL generation) for Oracle.
/// </summary>
internal static class OracleScripts
{
    /// <summary>"Script as CREATE": one script per object of the loaded schema, grouped by category.</summary>
    public static IReadOnlyList<ScriptedObject> Script(DatabaseSchema schema)
    {
        // A table without indexes gets an empty sequence from the lookup, so its script holds only
        // the CREATE TABLE statement.
        var indexes = schema.Indexes.ToLookup(i => i.Table, i => i.Definition);

        var objects = new List<ScriptedObject>();
        objects.AddRange(schema.Sequences.Select(s => new ScriptedObject("Sequences", SqlObjectKind.Sequence, null, s.Name, JoinStatements(new[] { s.Definition }))));
        objects.AddRange(schema.Tables.Select(t => new ScriptedObject("Tables", SqlObjectKind.Table, null, t.Name,
            JoinStatements(new List<string> { OracleSchemaCompare.CreateTable(t, true) }.Concat(indexes[t.Name])))));
        objects.AddRange(schema.Views.Select(v => new ScriptedObject("Views", SqlObjectKind.View, null, v.Name, JoinStatements(new[] { v.Definition }))));

        foreach (var r in schema.Routines.Where(r => r.Kind is null)) // Kind null = PROCEDURE/FUNCTION, standalone
            objects.Add(new ScriptedObject(r.IsProcedure ? "Stored Procedures" : "Functions",
                r.IsProcedure ? SqlObjectKind.Procedure : SqlObjectKind.Function, null, r.Name, JoinStatements(new[] { r.Definition })));

        // OrderBy puts false before true, so every kind other than PACKAGE BODY comes before the
        // body within each name group.
        foreach (var pkg in schema.Routines.Where(r => r.Kind is not null).GroupBy(r => r.Name)) // spec, then body
            objects.Add(new ScriptedObject("Packages", SqlObjectKind.Package, null, pkg.Key,
                JoinStatements(pkg.OrderBy(r => r.Kind == "PACKAGE BODY").Select(r => r.Definition))));

        objects.AddRange(schema.Triggers.Select(t => new ScriptedObject("Triggers", SqlObjectKind.Trigger, null, t.Name, JoinStatements(new[] { t.Definition }))));
        return objects;
    }

    /// <summary>
    /// Each statement is terminated, statements are separated by a blank line and the result ends
    /// with one newline; empty input yields just that newline.
    /// </summary>
    internal static string JoinStatements(IEnumerable<string> statements) =>
        string.Join("\n\n", statements.Select(OracleDriver.Terminate)) + "\n";
}
