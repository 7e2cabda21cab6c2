using System.Collections.Concurrent;

namespace TordaTia.Plugin.Database;

/// <summary>
/// Native T-SQL scripting straight from the catalog: categorised script files.
/// </summary>
internal static class SqlServerScripts
{
    /// <summary>
    /// The schema a bare <c>CREATE TABLE</c> resolves to without saying so.
    /// </summary>
    private const string DefaultSchema = "dbo";

    /// <summary>
    /// Constraint type letters in the order a table script states them.
    /// </summary>
    private const string ConstraintTypes = "pufcx";

    /// <summary>
    /// Objects are listed schemas, types, sequences, tables, views, then routines, so in list order
    /// whatever a table or view may refer to comes first.
    /// </summary>
    public static IReadOnlyList<ScriptedObject> Script(DatabaseSchema schema)
    {
        // Indexes and triggers go into the script of the table or view they belong to.
        var parts = schema.Indexes.Select(i => ((i.Schema, i.Table), Terminated(i.Definition)))
            .Concat(schema.Triggers.Select(t => ((t.Schema, t.Table), t.Definition.Trim())))
            .ToLookup(p => p.Item1, p => p.Item2);

        var objects = new List<ScriptedObject>();

        // dbo exists in every database, so it is not scripted; the comparison is case-sensitive.
        objects.AddRange(schema.Schemas
            .Where(s => s != DefaultSchema)
            .Select(s => new ScriptedObject("Security", SqlObjectKind.Schema, null, s,
                Wrap([$"CREATE SCHEMA {SqlServerSchemaCompare.Quote(s)};"]))));

        objects.AddRange(schema.Types.Select(t => new ScriptedObject("User Defined Types", SqlObjectKind.Type, t.Schema, t.Name,
            Wrap([Terminated(t.Definition)]))));

        objects.AddRange(schema.Sequences.Select(s => new ScriptedObject("Sequences", SqlObjectKind.Sequence, s.Schema, s.Name,
            Wrap([Terminated(s.Definition)]))));

        objects.AddRange(schema.Tables.Select(t =>
        {
            // Constraints sort by their place in pufcx, with stray types first at -1, then by
            // ordinal name: types f, p, z come out z, p, f. The copy leaves t unchanged.
            var stripped = t with { Constraints = [.. t.Constraints.OrderBy(c => RelationOrder(c.Type)).ThenBy(c => c.Name, StringComparer.Ordinal)] };
            // A lookup gives an empty sequence for a missing key, so a table with no indexes or
            // triggers gets its CREATE alone.
            return new ScriptedObject("Tables", SqlObjectKind.Table, t.Schema, t.Name,
                Wrap([Terminated(SqlServerSchemaCompare.CreateTable(stripped, withForeignKeys: true)), .. parts[(t.Schema, t.Name)]]));
        }));

        objects.AddRange(schema.Views.Select(v => new ScriptedObject("Views", SqlObjectKind.View, v.Schema, v.Name,
            Wrap([v.Definition.Trim(), .. parts[(v.Schema, v.Name)]]))));

        objects.AddRange(schema.Routines.Select(r => new ScriptedObject(r.IsProcedure ? "Stored Procedures" : "Functions",
            r.IsProcedure ? SqlObjectKind.Procedure : SqlObjectKind.Function, r.Schema, r.Name,
            Wrap([r.Definition.Trim()]))));

        return objects;
    }

    /// <summary>
    /// Trailing semicolons and spaces collapse into one semicolon: "X ;; " becomes "X;".
    /// </summary>
    private static string Terminated(string sql)
        => sql.TrimEnd().TrimEnd(';').TrimEnd() + ";";

    /// <summary>
    /// Several statements in one file, GO-separated.
    /// </summary>
    private static string Wrap(IEnumerable<string> statements)
        => string.Join("\n\nGO\n\n", statements) + "\n\nGO\n";

    /// <summary>
    /// The position of a constraint type in <see cref="ConstraintTypes"/>; strays give -1.
    /// </summary>
    private static int RelationOrder(char type)
        => ConstraintTypes.IndexOf(type, StringComparison.Ordinal);
}
