/*
 * Compares a project's schema with a database's, one kind of object at a time, and records each
 * difference with the Oracle statements that would settle it. Tables come first, with AlterTable
 * handling those on both sides, then indexes, sequences, routines, views and triggers, each set
 * matched by key through Pair. Every statement carries one of the phase constants, which places it
 * among the others, and the local Record gathers each difference into the returned
 * SchemaComparison. Table, sequence, routine and view deletions are included only when
 * DropObjectsNotInSource is set.
 */
namespace TordaTia.Plugin.Database;

/// <summary>
/// Plans the statements that bring an Oracle schema in line with a project. Oracle commits each schema change as it
/// makes it, so the plan's order is what keeps it runnable: what depends on an object goes before it, and comes
/// back after it.
/// </summary>
internal static class OracleSchemaCompare
{
    // The order statements run in.
    const int Checks = -1, DropTriggers = 0, DropViews = 1, DropRoutines = 2, DropForeignKeys = 3,
              DropIndexes = 4, DropConstraints = 5, DropTables = 6, DropSequences = 7, Sequences = 8,
              Tables = 9, Constraints = 10, Indexes = 11, ForeignKeys = 12, Routines = 13, Views = 14,
              Triggers = 15;

    /// <summary>
    /// Note for objects found only in the database; it is paired with Included =
    /// options.DropObjectsNotInSource, so such drops are listed but left out unless that option is
    /// on.
    /// </summary>
    private const string Kept = "In the database only: dropped with \"Drop objects not in the project\".";

    /// <summary>Compares two schemas and the work to bring the database in line with the project.</summary>
    public static SchemaComparison Compare(DatabaseSchema source, DatabaseSchema target, PublishOptions options)
    {
        List<SchemaDifference> differences = [];
        // ToDictionary throws on a duplicate key, so two tables with the same name on one side
        // stop the comparison here.
        Dictionary<string, DbTable> sourceTables = source.Tables.ToDictionary(t => t.Name);
        Dictionary<string, DbTable> targetTables = target.Tables.ToDictionary(t => t.Name);

        foreach (DbTable table in source.Tables)
        {
            if (!targetTables.TryGetValue(table.Name, out DbTable? existing))
            {
                // Foreign keys come once every table exists.
                List<PlannedStatement> statements = [new(Tables, CreateTable(table, withForeignKeys: false))];
                // Each foreign key of a new table becomes its own ALTER TABLE ADD CONSTRAINT at
                // phase ForeignKeys (12), after every CREATE TABLE at Tables (9), so a key may
                // refer to another table that is new in this same plan.
                statements.AddRange(table.Constraints.Where(c => c.Type == 'f').Select(c => new PlannedStatement(ForeignKeys, AddConstraint(table, c))));
                // The shown definition includes the foreign keys, even though the CREATE statement
                // that runs omits them.
                Record(ChangeAction.Add, "Table", table.Name, CreateTable(table, true), null, statements);
                continue;
            }

            (List<PlannedStatement> alterations, bool destructive) = AlterTable(table, existing, options);
            // A table with no alterations is dropped by Record, since a Change with no statements
            // and no note is skipped.
            Record(ChangeAction.Change, "Table", table.Name, CreateTable(table, true), CreateTable(existing, true), alterations,
                destructive ? "Possible data loss: a column is dropped or changes type." : null);
        }

        foreach (DbTable table in target.Tables.Where(t => !sourceTables.ContainsKey(t.Name)))
        {
            // The Check guard runs at phase Checks (-1), before anything else, and the DROP runs
            // at DropTables (6); CASCADE CONSTRAINTS also removes foreign keys in other tables
            // that point at this one.
            Record(ChangeAction.Delete, "Table", table.Name, null, CreateTable(table, true),
                [.. Check(table.Sql, options), new PlannedStatement(DropTables, $"DROP TABLE {table.Sql} CASCADE CONSTRAINTS")],
                Kept + " Possible data loss.", options.DropObjectsNotInSource);
        }

        Pair(source.Indexes, target.Indexes, i => i.Name, (index, existing) =>
        {
            // Exactly one of the pair may be null, so named is whichever side exists.
            DbIndex named = index ?? existing!;
            string name = $"{named.Name} on {named.Table}";
            // An index of a table on one side only comes and goes with its table's CREATE or DROP.
            if (!targetTables.ContainsKey(named.Table) && index is not null)
            {
                // The index of a new table is created at Indexes (11), after the table exists at
                // Tables (9).
                Record(ChangeAction.Add, "Index", name, index.Definition, null, [new PlannedStatement(Indexes, index.Definition)]);
                return;
            }
            // Indexes of a table the project no longer has are left to the DROP TABLE, so no
            // separate statement is recorded.
            if (!sourceTables.ContainsKey(named.Table))
                return;
            if (existing is null)
                Record(ChangeAction.Add, "Index", name, index!.Definition, null, [new PlannedStatement(Indexes, index.Definition)]);
            else if (index is null)
                Record(ChangeAction.Delete, "Index", name, null, existing.Definition, [new PlannedStatement(DropIndexes, $"DROP INDEX {existing.Sql}")]);
            else if (index.Definition != existing.Definition)
                Record(ChangeAction.Change, "Index", name, index.Definition, existing.Definition,
                    [new PlannedStatement(DropIndexes, $"DROP INDEX {existing.Sql}"), new PlannedStatement(Indexes, index.Definition)]);
        });

        Pair(source.Sequences, target.Sequences, s => s.Name, (sequence, existing) =>
        {
            // Sequences match by name only; a differing definition in any way takes the
            // drop-and-create path below.
            string name = (sequence ?? existing!).Name;
            if (existing is null)
                Record(ChangeAction.Add, "Sequence", name, sequence!.Definition, null, [new PlannedStatement(Sequences, sequence.Definition)]);
            else if (sequence is null)
                Record(ChangeAction.Delete, "Sequence", name, null, existing.Definition,
                    [new PlannedStatement(DropSequences, $"DROP SEQUENCE {existing.Sql}")], Kept, options.DropObjectsNotInSource);
            else if (sequence.Definition != existing.Definition)
                // START WITH can't be altered: the sequence is made again, and starts over.
                Record(ChangeAction.Change, "Sequence", name, sequence.Definition, existing.Definition,
                    [new PlannedStatement(DropSequences, $"DROP SEQUENCE {existing.Sql}"), new PlannedStatement(Sequences, sequence.Definition)],
                    "The sequence is made again, so it starts over from its START WITH value.");
        });

        // A package's specification and body, and routines, are keyed by kind and name; CREATE OR REPLACE keeps their grants.
        Pair(source.Routines, target.Routines, r => (r.Kind ?? (r.IsProcedure ? "PROCEDURE" : "FUNCTION"), r.Name), (routine, existing) =>
        {
            // Kind is null for a standalone procedure or function; otherwise it names the package
            // part, such as "PACKAGE" or "PACKAGE BODY".
            DbRoutine named = (routine ?? existing)!;
            string kind = named.Kind ?? (named.IsProcedure ? "PROCEDURE" : "FUNCTION");
            // Any non-null Kind other than "PACKAGE" is shown as "Package body".
            string type = named.Kind is null ? (named.IsProcedure ? "Procedure" : "Function") : named.Kind == "PACKAGE" ? "Package" : "Package body";
            if (existing is null)
                Record(ChangeAction.Add, type, named.Name, routine!.Definition, null, [new PlannedStatement(Routines, OrReplace(routine.Definition))]);
            else if (routine is null)
                Record(ChangeAction.Delete, type, named.Name, null, existing.Definition,
                    [new PlannedStatement(DropRoutines, $"DROP {kind} {existing.Sql}")], Kept, options.DropObjectsNotInSource && kind != "PACKAGE BODY");
            else if (routine.Definition != existing.Definition)
                Record(ChangeAction.Change, type, named.Name, routine.Definition, existing.Definition, [new PlannedStatement(Routines, OrReplace(routine.Definition))]);
        });

        Pair(source.Views, target.Views, v => v.Name, (view, existing) =>
        {
            string name = (view ?? existing!).Name;
            if (existing is null)
                Record(ChangeAction.Add, "View", name, view!.Definition, null, [new PlannedStatement(Views, OrReplace(view.Definition))]);
            else if (view is null)
                Record(ChangeAction.Delete, "View", name, null, existing.Definition,
                    [new PlannedStatement(DropViews, $"DROP VIEW {existing.Sql}")], Kept, options.DropObjectsNotInSource);
            else if (view.Definition != existing.Definition)
                Record(ChangeAction.Change, "View", name, view.Definition, existing.Definition, [new PlannedStatement(Views, OrReplace(view.Definition))]);
        });

        Pair(source.Triggers, target.Triggers, t => t.Name, (trigger, existing) =>
        {
            // The trigger's table is part of the shown name only; triggers still match on their
            // own name.
            string name = (trigger ?? existing!).Name + " on " + (trigger ?? existing!).Table;
            if (existing is null)
                Record(ChangeAction.Add, "Trigger", name, trigger!.Definition, null, [new PlannedStatement(Triggers, OrReplace(trigger.Definition))]);
            else if (trigger is null)
            {
                // A trigger on a table the project no longer has goes with the table.
                if (sourceTables.ContainsKey(existing.Table))
                    Record(ChangeAction.Delete, "Trigger", name, null, existing.Definition, [new PlannedStatement(DropTriggers, $"DROP TRIGGER {existing.Sql}")]);
            }
            else if (trigger.Definition != existing.Definition)
                Record(ChangeAction.Change, "Trigger", name, trigger.Definition, existing.Definition, [new PlannedStatement(Triggers, OrReplace(trigger.Definition))]);
        });

        // Differences come out grouped by kind, in the order the sections above run.
        return new SchemaComparison(differences);

        void Record(ChangeAction action, string type, string name, string? sourceDefinition, string? targetDefinition,
            List<PlannedStatement> statements, string? note = null, bool included = true)
        {
            // A Change with a note is kept even with no statements, so a warning is not lost.
            if (action == ChangeAction.Change && statements.Count == 0 && note is null)
                return;
            // On Add or Delete one definition is null; the null-forgiving operator passes it
            // through as it is.
            differences.Add(new SchemaDifference(action, type, name, sourceDefinition!, targetDefinition!, statements) { Note = note, Included = included });
        }
    }

    /// <summary>
    /// Calls each once per source item with its match, or null when there is none, then once per
    /// target-only item with null first; each call has at least one non-null side.
    /// </summary>
    static void Pair<T, TKey>(IReadOnlyList<T> source, IReadOnlyList<T> target, Func<T, TKey> key, Action<T?, T?> each)
        where T : class where TKey : notnull
    {
        // Duplicate keys on either side make ToDictionary throw.
        Dictionary<TKey, T> existing = target.ToDictionary(key);
        Dictionary<TKey, T> sources = source.ToDictionary(key);
        foreach (T item in source)
            each(item, existing.GetValueOrDefault(key(item)));
        foreach (T item in target.Where(t => !sources.ContainsKey(key(t))))
            each(null, item);
    }

    /// <summary>The statements that change <paramref name="existing"/> into <paramref name="table"/>.</summary>
    static (List<PlannedStatement> Statements, bool Destructive) AlterTable(DbTable table, DbTable existing, PublishOptions options)
    {
        List<PlannedStatement> statements = [];
        bool destructive = false;
        Dictionary<string, DbConstraint> sourceConstraints = table.Constraints.ToDictionary(c => c.Name);
        Dictionary<string, DbConstraint> targetConstraints = existing.Constraints.ToDictionary(c => c.Name);
        Dictionary<string, DbColumn> sourceColumns = table.Columns.ToDictionary(c => c.Name);
        Dictionary<string, DbColumn> existingColumns = existing.Columns.ToDictionary(c => c.Name);

        // Constraints removed or changed are dropped first; foreign keys go at DropForeignKeys
        // (3), before other constraints at DropConstraints (5), so a key referring to a primary or
        // unique key is gone before it.
        foreach (DbConstraint constraint in existing.Constraints
            .Where(c => !sourceConstraints.TryGetValue(c.Name, out DbConstraint? s) || s.Definition != c.Definition))
        {
            statements.Add(new PlannedStatement(constraint.Type == 'f' ? DropForeignKeys : DropConstraints,
                $"ALTER TABLE {table.Sql} DROP CONSTRAINT {constraint.Sql}"));
        }

        // Every dropped column marks the table destructive and, when blocking is on, adds its own
        // guard before the DROP COLUMN.
        foreach (DbColumn column in existing.Columns.Where(c => !sourceColumns.ContainsKey(c.Name)))
        {
            destructive = true;
            statements.AddRange(Check(table.Sql, options));
            statements.Add(new PlannedStatement(Tables, $"ALTER TABLE {table.Sql} DROP COLUMN {column.Sql}"));
        }

        foreach (DbColumn column in table.Columns)
        {
            if (!existingColumns.TryGetValue(column.Name, out DbColumn? current))
            {
                // New columns are added with their full definition at Tables (9), the same phase
                // as drops and modifies.
                statements.Add(new PlannedStatement(Tables, $"ALTER TABLE {table.Sql} ADD ({ColumnDefinition(column)})"));
            }
            else if (ColumnDefinition(column) != ColumnDefinition(current))
            {
                // Only a type change is treated as possible data loss; a changed default or
                // nullability is not.
                if (column.Type != current.Type)
                {
                    destructive = true;
                    statements.AddRange(Check(table.Sql, options));
                }
                // MODIFY names only what changes: saying NOT NULL of a column that already is one is an error.
                string change = column.Sql
                    + (column.Type != current.Type ? " " + column.Type : "")
                    + (column.Default != current.Default ? " DEFAULT " + (column.Default ?? "NULL") : "")
                    + (column.NotNull != current.NotNull ? (column.NotNull ? " NOT NULL" : " NULL") : "");
                statements.Add(new PlannedStatement(Tables, $"ALTER TABLE {table.Sql} MODIFY ({change})"));
            }
        }

        // Changed constraints were dropped above and come back here at Constraints (10) or
        // ForeignKeys (12), after column changes at Tables (9), so they can use new or altered
        // columns.
        foreach (DbConstraint constraint in table.Constraints
            .Where(c => !targetConstraints.TryGetValue(c.Name, out DbConstraint? current) || current.Definition != c.Definition))
        {
            statements.Add(new PlannedStatement(constraint.Type == 'f' ? ForeignKeys : Constraints, AddConstraint(table, constraint)));
        }
        return (statements, destructive);
    }

    /// <summary>The guard that stops the update when the table holds rows and possible data loss is set to block it.</summary>
    static IEnumerable<PlannedStatement> Check(string table, PublishOptions options)
    {
        // With blocking off nothing is yielded, so callers can add the result unconditionally.
        if (options.BlockOnPossibleDataLoss)
            yield return new PlannedStatement(Checks, $"SELECT 1 FROM {table} WHERE ROWNUM = 1",
                $"Rows were detected in {table}. The schema update is terminating because data loss might occur.");
    }

    /// <summary>A column as a CREATE TABLE or ADD writes it: type, identity, default, NOT NULL.</summary>
    internal static string ColumnDefinition(DbColumn column)
        => column.Sql + " " + column.Type
           + (string.IsNullOrEmpty(column.Identity) ? "" : " GENERATED " + column.Identity + " AS IDENTITY")
           + (column.Default is null || !string.IsNullOrEmpty(column.Identity) ? "" : " DEFAULT " + column.Default)
           + (column.NotNull && string.IsNullOrEmpty(column.Identity) ? " NOT NULL" : "");

    /// <summary>A table in statement form: columns, then its keys, checks and (when asked) foreign keys.</summary>
    internal static string CreateTable(DbTable table, bool withForeignKeys)
    {
        // Constraints follow the columns, sorted by MySqlSchemaCompare.ConstraintOrder on their
        // type; OrderBy is stable, so constraints of one type keep their order.
        IEnumerable<string> members = table.Columns.Select(c => "  " + ColumnDefinition(c))
            .Concat(table.Constraints
                .Where(c => withForeignKeys || c.Type != 'f')
                .OrderBy(c => MySqlSchemaCompare.ConstraintOrder(c.Type))
                .Select(c => "  CONSTRAINT " + c.Sql + " " + c.Definition));
        // Table options, when any, follow the closing parenthesis after a single space.
        return $"CREATE TABLE {table.Sql} (\n{string.Join(",\n", members)}\n)" + (string.IsNullOrEmpty(table.Options) ? "" : " " + table.Options);
    }

    internal static string AddConstraint(DbTable table, DbConstraint constraint)
        => $"ALTER TABLE {table.Sql} ADD CONSTRAINT {constraint.Sql} {constraint.Definition}";

    /// <summary>CREATE becomes CREATE OR REPLACE, so what is granted on the object stays.</summary>
    internal static string OrReplace(string definition)
        => definition.StartsWith("CREATE ", StringComparison.OrdinalIgnoreCase) && !definition.StartsWith("CREATE OR REPLACE ", StringComparison.OrdinalIgnoreCase)
            ? "CREATE OR REPLACE " + definition["CREATE ".Length..]
            : definition;
}
