namespace TordaTia.Plugin.Database;

/// <summary>
/// Plans the statements that bring a MySQL/MariaDB schema in line with a project.
/// Each side's definitions are compared, and every planned statement carries the order it runs in.
/// </summary>
internal static class MySqlSchemaCompare
{
    // The order statements run in.
    const int Checks = -1, DropTriggers = 0, DropViews = 1, DropRoutines = 2, DropForeignKeys = 3,
              DropIndexes = 4, DropConstraints = 5, DropTables = 6, DropSequences = 7, Sequences = 8,
              Tables = 9, Constraints = 10, Indexes = 11, ForeignKeys = 12, Routines = 13, Views = 14,
              Triggers = 15;

    /// <summary>Compares two schemas and the work to bring the database in line with the project.</summary>
    public static SchemaComparison Compare(DatabaseSchema source, DatabaseSchema target, PublishOptions options)
    {
        List<SchemaDifference> differences = [];
        // ToDictionary throws on a repeated name, so table names must be unique on each side; the
        // same holds for every key passed to Pair.
        Dictionary<string, DbTable> sourceTables = source.Tables.ToDictionary(t => t.Name);
        Dictionary<string, DbTable> targetTables = target.Tables.ToDictionary(t => t.Name);
        // A lookup yields an empty sequence for a table with no indexes, so indexing it by any
        // table name never throws.
        ILookup<string, DbIndex> sourceIndexes = source.Indexes.ToLookup(i => i.Table);
        ILookup<string, DbIndex> targetIndexes = target.Indexes.ToLookup(i => i.Table);

        foreach (DbTable table in source.Tables)
        {
            if (!targetTables.TryGetValue(table.Name, out DbTable? existing))
            {
                // A new table carries its primary key, unique constraints, checks and indexes in
                // CREATE TABLE; its foreign keys come in a later pass so that references to tables
                // created later can be added once every table exists.
                List<PlannedStatement> statements =
                [
                    new(Tables, CreateTable(table, sourceIndexes[table.Name], withForeignKeys: false)),
                ];
                statements.AddRange(table.Constraints
                    .Where(c => c.Type == 'f')
                    .Select(c => new PlannedStatement(ForeignKeys, AddConstraint(table, c))));
                // The definition shown for comparison includes foreign keys, while the statements
                // above add them separately.
                Record(ChangeAction.Add, "Table", table.Name, CreateTable(table, sourceIndexes[table.Name], true), null, statements);
                continue;
            }

            (List<PlannedStatement> alterations, bool destructive) = AlterTable(table, existing, options);
            Record(
                ChangeAction.Change,
                "Table",
                table.Name,
                CreateTable(table, sourceIndexes[table.Name], true),
                CreateTable(existing, targetIndexes[existing.Name], true),
                alterations,
                destructive ? "Possible data loss: a column is dropped or changes type." : null);
        }

        foreach (DbTable table in target.Tables.Where(t => !sourceTables.ContainsKey(t.Name)))
        {
            // Left out unless DropObjectsNotInSource is set; when included, the data-loss guard
            // runs before the DROP TABLE. Its foreign keys go first, so a table it references can
            // be dropped too.
            Record(
                ChangeAction.Delete,
                "Table",
                table.Name,
                null,
                CreateTable(table, targetIndexes[table.Name], true),
                [.. table.Constraints.Where(c => c.Type == 'f').Select(c => new PlannedStatement(DropForeignKeys, $"ALTER TABLE {table.Sql} DROP FOREIGN KEY {c.Sql}")),
                 .. Check(table.Sql, options), new PlannedStatement(DropTables, $"DROP TABLE {table.Sql}")],
                "In the database only: dropped with \"Drop objects not in the project\". Possible data loss.",
                options.DropObjectsNotInSource);
        }

        Pair(source.Indexes, target.Indexes, i => (i.Table, i.Name), (index, existing) =>
        {
            DbIndex named = index ?? existing!;
            string name = $"{named.Name} on {named.Table}";
            // Indexes of a table that exists on only one side are skipped: CREATE TABLE already
            // carries them, or DROP TABLE removes them.
            if (!targetTables.ContainsKey(named.Table) || !sourceTables.ContainsKey(named.Table))
            {
                return;
            }

            string table = Quote(named.Table);
            if (existing is null)
            {
                Record(ChangeAction.Add, "Index", name, index!.Definition, null,
                    [new PlannedStatement(Indexes, $"ALTER TABLE {table} ADD {index!.Definition}")]);
            }
            else if (index is null)
            {
                // Unlike other objects found only in the database, an index on a shared table is
                // dropped without a note and is included by default.
                Record(ChangeAction.Delete, "Index", name, null, existing.Definition,
                    [new PlannedStatement(DropIndexes, $"ALTER TABLE {table} DROP INDEX {existing.Sql}")]);
            }
            else if (index.Definition != existing.Definition)
            {
                Record(ChangeAction.Change, "Index", name, index.Definition, existing.Definition,
                    [
                        new PlannedStatement(DropIndexes, $"ALTER TABLE {table} DROP INDEX {existing.Sql}"),
                        new PlannedStatement(Indexes, $"ALTER TABLE {table} ADD {index.Definition}"),
                    ]);
            }
        });

        Pair(source.Sequences, target.Sequences, s => s.Name, (sequence, existing) =>
        {
            string name = (sequence ?? existing!).Name;
            if (existing is null)
            {
                Record(ChangeAction.Add, "Sequence", name, sequence!.Definition, null,
                    [new PlannedStatement(Sequences, sequence.Definition)]);
            }
            else if (sequence is null)
            {
                Record(ChangeAction.Delete, "Sequence", name, null, existing.Definition,
                    [new PlannedStatement(DropSequences, $"DROP SEQUENCE {existing.Sql}")],
                    "In the database only: dropped with \"Drop objects not in the project\".", options.DropObjectsNotInSource);
            }
            else if (sequence.Definition != existing.Definition)
            {
                Record(ChangeAction.Change, "Sequence", name, sequence.Definition, existing.Definition,
                    [new PlannedStatement(Sequences, AlterSequence(sequence))]);
            }
        });

        // DROP and CREATE are emitted separately so that a routine which keeps its name but changes
        // its parameter list does not fail to create while the old one still exists.
        Pair(source.Routines, target.Routines, r => (r.IsProcedure, r.Name), (routine, existing) =>
        {
            // Routines are keyed by kind and name, so a procedure and a function with the same
            // name are paired separately.
            string kind = (routine ?? existing!).IsProcedure ? "Procedure" : "Function";
            string name = (routine ?? existing!).Name;
            // Uses the project's name form when there is one, else the database's.
            string drop = $"DROP {kind.ToUpperInvariant()} IF EXISTS {(routine ?? existing!).Sql}";

            if (existing is null)
            {
                Record(ChangeAction.Add, kind, name, routine!.Definition, null, [new PlannedStatement(Routines, routine.Definition)]);
            }
            else if (routine is null)
            {
                Record(ChangeAction.Delete, kind, name, null, existing.Definition,
                    [new PlannedStatement(DropRoutines, drop)],
                    "In the database only: dropped with \"Drop objects not in the project\".", options.DropObjectsNotInSource);
            }
            else if (routine.Definition != existing.Definition)
            {
                Record(ChangeAction.Change, kind, name, routine.Definition, existing.Definition,
                    [new PlannedStatement(DropRoutines, drop), new PlannedStatement(Routines, routine.Definition)]);
            }
        });

        Pair(source.Views, target.Views, v => v.Name, (view, existing) =>
        {
            string name = (view ?? existing!).Name;
            if (existing is null)
            {
                Record(ChangeAction.Add, "View", name, view!.Definition, null, [new PlannedStatement(Views, view.Definition)]);
            }
            else if (view is null)
            {
                Record(ChangeAction.Delete, "View", name, null, existing.Definition,
                    [new PlannedStatement(DropViews, $"DROP VIEW {existing.Sql}")],
                    "In the database only: dropped with \"Drop objects not in the project\".", options.DropObjectsNotInSource);
            }
            else if (view.Definition != existing.Definition)
            {
                // CREATE OR REPLACE keeps privileges granted on the view and carries dependents.
                Record(ChangeAction.Change, "View", name, view.Definition, existing.Definition,
                    [new PlannedStatement(Views, OrReplace(view.Definition))]);
            }
        });

        // Triggers are keyed by name alone, so a trigger with the same name on another table shows
        // up as a Change.
        Pair(source.Triggers, target.Triggers, t => t.Name, (trigger, existing) =>
        {
            string name = (trigger ?? existing!).Name + " on " + (trigger ?? existing!).Table;
            if (existing is null)
            {
                Record(ChangeAction.Add, "Trigger", name, trigger!.Definition, null, [new PlannedStatement(Triggers, trigger.Definition)]);
            }
            else if (trigger is null)
            {
                // When the table is not in the project, its DROP TABLE removes the trigger, so
                // nothing is recorded.
                if (sourceTables.ContainsKey(existing.Table))
                {
                    // A trigger in a table that was itself dropped goes with the table.
                    Record(ChangeAction.Delete, "Trigger", name, null, existing.Definition,
                        [new PlannedStatement(DropTriggers, $"DROP TRIGGER IF EXISTS {existing.Sql}")]);
                }
            }
            else if (trigger.Definition != existing.Definition)
            {
                Record(ChangeAction.Change, "Trigger", name, trigger.Definition, existing.Definition,
                    [
                        new PlannedStatement(DropTriggers, $"DROP TRIGGER IF EXISTS {existing.Sql}"),
                        new PlannedStatement(Triggers, trigger.Definition),
                    ]);
            }
        });

        return new SchemaComparison(differences);

        void Record(ChangeAction action, string type, string name, string? sourceDefinition, string? targetDefinition,
            List<PlannedStatement> statements, string? note = null, bool included = true)
        {
            // An unchanged table gets an empty statement list and no note, so it is left out; Add
            // and Drop are always recorded.
            if (action == ChangeAction.Change && statements.Count == 0 && note is null)
            {
                return;
            }

            differences.Add(new SchemaDifference(action, type, name, sourceDefinition, targetDefinition, statements)
            {
                Note = note,
                Included = included,
            });
        }
    }

    /// <summary>
    /// Pairs each member of the project with its namesake in the database, calling <paramref name="each"/>
    /// with (project, database). A member on only one side comes through as <c>(item, null)</c> or
    /// <c>(null, item)</c>.
    /// </summary>
    static void Pair<T, TKey>(IReadOnlyList<T> source, IReadOnlyList<T> target, Func<T, TKey> key, Action<T?, T?> each)
        where T : class
    {
        Dictionary<TKey, T> existing = target.ToDictionary(key);
        Dictionary<TKey, T> sources = source.ToDictionary(key);
        foreach (T item in source)
        {
            // For a class T, GetValueOrDefault gives null when the database has no member with
            // that key.
            each(item, existing.GetValueOrDefault(key(item)));
        }

        foreach (T item in target.Where(t => !sources.ContainsKey(key(t))))
        {
            each(null, item);
        }
    }

    /// <summary>
    /// The statements that change <paramref name="existing"/> into <paramref name="table"/>.
    /// </summary>
    static (List<PlannedStatement> Statements, bool Destructive) AlterTable(DbTable table, DbTable existing, PublishOptions options)
    {
        string tableSql = table.Sql;
        List<PlannedStatement> statements = [];
        bool destructive = false;

        Dictionary<string, DbConstraint> sourceConstraints = table.Constraints.ToDictionary(c => c.Name);
        Dictionary<string, DbColumn> sourceColumns = table.Columns.ToDictionary(c => c.Name);
        Dictionary<string, DbConstraint> targetConstraints = existing.Constraints.ToDictionary(c => c.Name);

        // A changed constraint is dropped here along with the ones that are gone, and added back below.
        foreach (DbConstraint constraint in existing.Constraints
            .Where(c => !sourceConstraints.TryGetValue(c.Name, out DbConstraint? s) || s.Definition != c.Definition))
        {
            // MySQL drops primary keys and unique constraints as indexes, so they run with the
            // index drops; checks run at DropConstraints.
            statements.Add(constraint.Type switch
            {
                'f' => new PlannedStatement(DropForeignKeys, $"ALTER TABLE {tableSql} DROP FOREIGN KEY {constraint.Sql}"),
                'p' => new PlannedStatement(DropIndexes, $"ALTER TABLE {tableSql} DROP PRIMARY KEY"),
                'u' => new PlannedStatement(DropIndexes, $"ALTER TABLE {tableSql} DROP INDEX {constraint.Sql}"),
                _ => new PlannedStatement(DropConstraints, $"ALTER TABLE {tableSql} DROP CONSTRAINT {constraint.Sql}"),
            });
        }

        Dictionary<string, DbColumn> existingColumns = existing.Columns.ToDictionary(c => c.Name);
        // Each dropped column adds its own data-loss guard, so several dropped columns repeat the
        // same check.
        foreach (DbColumn column in existing.Columns.Where(c => !sourceColumns.ContainsKey(c.Name)))
        {
            destructive = true;
            statements.AddRange(Check(table.Sql, options));
            statements.Add(new PlannedStatement(Tables, $"ALTER TABLE {tableSql} DROP COLUMN {column.Sql}"));
        }

        // A new column is placed after the project column before it, or FIRST when it leads. For
        // example, project columns a, b, c against database columns a, c add b AFTER a.
        string? predecessor = null;
        foreach (DbColumn column in table.Columns)
        {
            if (!existingColumns.TryGetValue(column.Name, out DbColumn? current))
            {
                statements.Add(new PlannedStatement(Tables,
                    $"ALTER TABLE {tableSql} ADD COLUMN {column.Sql} {column.Definition} {(predecessor is null ? "FIRST" : "AFTER " + predecessor)}"));
            }
            else if (column.Definition != current.Definition)
            {
                // Only a change of type is counted as possible data loss; other definition changes
                // are modified without a guard.
                if (column.Type != current.Type)
                {
                    destructive = true;
                    statements.AddRange(Check(table.Sql, options));
                }

                statements.Add(new PlannedStatement(Tables, $"ALTER TABLE {tableSql} MODIFY COLUMN {column.Sql} {column.Definition}"));
            }

            // Updated for existing columns too, so a new column follows its project neighbour even
            // when that neighbour already exists.
            predecessor = column.Sql;
        }

        // Checks are added after the columns they may reference.
        foreach (DbConstraint constraint in table.Constraints
            .Where(c => !targetConstraints.TryGetValue(c.Name, out DbConstraint? current) || current.Definition != c.Definition))
        {
            // Primary keys and unique constraints are added at the Constraints step, foreign keys
            // after indexes.
            statements.Add(new PlannedStatement(constraint.Type == 'f' ? ForeignKeys : Constraints, AddConstraint(table, constraint)));
        }

        return (statements, destructive);
    }

    /// <summary>
    /// The guard that stops the update when <paramref name="table"/> holds rows and possible data
    /// loss is set to block it; nothing otherwise.
    /// </summary>
    static IEnumerable<PlannedStatement> Check(string table, PublishOptions options)
    {
        if (options.BlockOnPossibleDataLoss)
        {
            // Runs at Checks, before every drop, so the update stops before anything changes. The
            // message is the text reported when rows are found.
            yield return new PlannedStatement(Checks, $"SELECT 1 FROM {table} LIMIT 1", $"Rows were detected in {table}. The schema update is terminating because data loss might occur.");
        }
    }

    /// <summary>A table in statement form: columns, keys, indexes, checks and foreign keys.</summary>
    internal static string CreateTable(DbTable table, IEnumerable<DbIndex> indexes, bool withForeignKeys)
    {
        // Without foreign keys the statement can run before the tables it references exist.
        IReadOnlyList<DbConstraint> constraints = table.Constraints.Where(c => withForeignKeys || c.Type != 'f').ToList();
        // Members go in this order: columns, then primary and unique keys, then indexes, then
        // named constraints. ConstraintOrder puts foreign keys (2) before checks (3).
        IEnumerable<string> members = table.Columns.Select(c => "  " + c.Sql + " " + c.Definition)
            .Concat(constraints
                .Where(c => c.Type is 'p' or 'u')
                .Select(c => "  " + c.Definition))
            .Concat(indexes.Select(i => "  " + i.Definition))
            .Concat(constraints
                .Where(c => c.Type is 'c' or 'f')
                .OrderBy(c => ConstraintOrder(c.Type))
                .Select(c => "  CONSTRAINT " + c.Sql + " " + c.Definition));

        // Options, when present, follow the closing parenthesis after a single space.
        return $"CREATE TABLE {table.Sql} (\n{string.Join(",\n", members)}\n)" +
            (string.IsNullOrEmpty(table.Options) ? "" : " " + table.Options);
    }

    /// <summary>The statement that adds <paramref name="constraint"/> to <paramref name="table"/>.</summary>
    internal static string AddConstraint(DbTable table, DbConstraint constraint) => constraint.Type switch
    {
        'p' or 'u' => $"ALTER TABLE {table.Sql} ADD {constraint.Definition}",
        _ => $"ALTER TABLE {table.Sql} ADD CONSTRAINT {constraint.Sql} {constraint.Definition}",
    };

    /// <summary>
    /// The statement that changes an existing sequence: a carried CREATE SEQUENCE becomes an ALTER.
    /// </summary>
    static string AlterSequence(DbSequence sequence)
    {
        // For example, "CREATE SEQUENCE s START WITH 5" becomes "ALTER SEQUENCE s START WITH 5".
        // Any other text is returned unchanged.
        return sequence.Definition.StartsWith("CREATE SEQUENCE ", StringComparison.OrdinalIgnoreCase)
            ? "ALTER SEQUENCE " + sequence.Definition["CREATE SEQUENCE ".Length..]
            : sequence.Definition;
    }

    /// <summary>
    /// The statement that replaces an existing view in place – so privileges granted on it and
    /// the objects that depend on it carry over. The stored definition starts with CREATE VIEW.
    /// </summary>
    static string OrReplace(string definition)
    {
        // Only a definition that begins exactly with "CREATE VIEW " is rewritten. Text with
        // anything between CREATE and VIEW is returned as it is.
        return definition.StartsWith("CREATE VIEW ", StringComparison.OrdinalIgnoreCase)
            ? "CREATE OR REPLACE VIEW " + definition["CREATE VIEW ".Length..]
            : definition;
    }

    /// <summary>
    /// Embedded backticks are doubled: a`b becomes `a``b`.
    /// </summary>
    internal static string Quote(string name) => "`" + name.Replace("`", "``") + "`";

    /// <summary>
    /// Gives p = 0, u = 1, f = 2, c = 3. Any other type gives -1 and sorts first.
    /// </summary>
    internal static int ConstraintOrder(char type) => "pufc".IndexOf(type, StringComparison.Ordinal);
}
