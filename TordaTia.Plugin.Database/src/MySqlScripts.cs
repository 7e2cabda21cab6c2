/*
 * Flattens a schema model into scripted objects tagged with a folder name and kind, in a fixed
 * order: sequences, tables, views, routines, then triggers, each script ending in one semicolon
 * and newline.
 */
using System.Collections.Generic;
using System.Linq;


namespace TordaTia.Plugin.Database
{
    /// <summary>
    /// Scripts each object of a MySQL schema:
    /// sequences, tables as a self-contained <c>CREATE TABLE</c> with their indexes,
    /// views, routines and triggers.
    /// </summary>
    internal static class MySqlScripts
    {
        public static IReadOnlyList<ScriptedObject> Script(DatabaseSchema schema)
        {
            // A lookup returns an empty group for a table with no indexes, so such tables still
            // script cleanly.
            var byTable = schema.Indexes.ToLookup(i => i.Table);
            var result = new List<ScriptedObject>();

            result.AddRange(schema.Sequences.Select(s => new ScriptedObject("Sequences", SqlObjectKind.Sequence, null, s.Name, EnsureTerminated(s.Definition))));
            result.AddRange(schema.Tables.Select(t => new ScriptedObject("Tables", SqlObjectKind.Table, null, t.Name, EnsureTerminated(MySqlSchemaCompare.CreateTable(t, byTable[t.Name], true)))));
            result.AddRange(schema.Views.Select(v => new ScriptedObject("Views", SqlObjectKind.View, null, v.Name, EnsureTerminated(v.Definition))));
            // Routines split into two folders and kinds by IsProcedure.
            result.AddRange(schema.Routines.Select(r => new ScriptedObject(r.IsProcedure ? "Stored Procedures" : "Functions", r.IsProcedure ? SqlObjectKind.Procedure : SqlObjectKind.Function, null, r.Name, EnsureTerminated(r.Definition))));
            result.AddRange(schema.Triggers.Select(t => new ScriptedObject("Triggers", SqlObjectKind.Trigger, null, t.Name, EnsureTerminated(t.Definition))));

            return result;
        }

        /// <summary>
        /// Trailing whitespace and semicolons are stripped before one is added: "SELECT 1;;  "
        /// becomes "SELECT 1;\n"; sql must not be null.
        /// </summary>
        internal static string EnsureTerminated(string sql) => sql.TrimEnd().TrimEnd(';').TrimEnd() + ";\n";
    }
}
